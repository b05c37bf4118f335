/*
 * Builds level powerups and robots from the graph's type enums, and holds the pools of types the
 * randomizer picks from. MakePowerup looks up a clip number and size per type in pupData.
 * MakeRobot looks up a polymodel number in botData. Both write the enum value as the subtype and
 * start objects at a default position in segment 0 unless one is passed. The public lists are read
 * elsewhere as pools, and repeated entries weight a uniform pick toward them.
 */
using LibDescent.Data;
using System;
using System.Collections.Generic;

namespace DescentRandomizer
{
  internal class ObjectFactory
  {
    /// <summary>
    /// Shared entry for powerup types with no clip of their own. A powerup of such a type gets clip
    /// 0 and the size converted from 1.
    /// </summary>
    static (int, Fix) powerupUnused = (0, 1);
    /// <summary>
    /// Maps each powerup type to its clip number and size. A type missing from this table makes
    /// MakePowerup throw KeyNotFoundException.
    /// </summary>
    static Dictionary<LevelGraph.PowerupType, (int, Fix)> pupData = new Dictionary<LevelGraph.PowerupType, (int, Fix)>()
    {
      { LevelGraph.PowerupType.ExtraLife, (36, new Fix(163840)) },
      { LevelGraph.PowerupType.Energy, (18, new Fix(196608)) },
      { LevelGraph.PowerupType.Shield, (19, new Fix(163840)) },
      { LevelGraph.PowerupType.Laser, (20, new Fix(262144)) },
      { LevelGraph.PowerupType.Vulcan, (24, new Fix(196608)) },
      { LevelGraph.PowerupType.Spreadfire, (26, new Fix(196608)) },
      { LevelGraph.PowerupType.Plasma, (25, new Fix(196608)) },
      { LevelGraph.PowerupType.Concussion, powerupUnused },
      { LevelGraph.PowerupType.Concussion4, powerupUnused },
      { LevelGraph.PowerupType.Proxbomb, powerupUnused },
      { LevelGraph.PowerupType.Homing, powerupUnused },
      { LevelGraph.PowerupType.Homing4, powerupUnused },
      { LevelGraph.PowerupType.SmartMissile, powerupUnused },
      { LevelGraph.PowerupType.Mega, powerupUnused },
      { LevelGraph.PowerupType.VulcanAmmo, powerupUnused },
      { LevelGraph.PowerupType.Cloak, powerupUnused },
      { LevelGraph.PowerupType.Invulnerability, powerupUnused },
      { LevelGraph.PowerupType.Quad, powerupUnused },
      { LevelGraph.PowerupType.IncreaseCapacity, (34, new Fix(163840)) },
      { LevelGraph.PowerupType.QuadLaser, (35, new Fix(196608)) },
      { LevelGraph.PowerupType.FullMap, (51, new Fix(196608)) },
      { LevelGraph.PowerupType.ConvertAmmo, (37, new Fix(262144)) },
      { LevelGraph.PowerupType.AmmoRack, (38, new Fix(262144)) },
      { LevelGraph.PowerupType.Converter, (39, new Fix(262144)) },
      { LevelGraph.PowerupType.HeadlightBoost, (40, new Fix(262144)) },
      { LevelGraph.PowerupType.Headlight, (41, new Fix(196608)) },
      { LevelGraph.PowerupType.Fusion, (42, new Fix(163840)) },
      { LevelGraph.PowerupType.Gauss, (43, new Fix(196608)) },
      { LevelGraph.PowerupType.Helix, (44, new Fix(163840)) },
      { LevelGraph.PowerupType.Phoenix, (45, new Fix(196608)) },
      { LevelGraph.PowerupType.Omega, (46, new Fix(117964)) },
      { LevelGraph.PowerupType.Flag, (47, new Fix(131072)) },
      { LevelGraph.PowerupType.PaintingO, powerupUnused },
      { LevelGraph.PowerupType.Vulcan4, (49, new Fix(170393)) },
      { LevelGraph.PowerupType.PaintingD, powerupUnused },
      { LevelGraph.PowerupType.PaintingE, powerupUnused },
    };
    /// <summary>
    /// Maps each robot type to the polymodel number MakeRobot renders. A type missing here makes
    /// MakeRobot throw KeyNotFoundException. Centurion, Giant and Baboon are mapped but are absent
    /// from both robot pools below.
    /// </summary>
    static Dictionary<LevelGraph.RobotType, int> botData = new Dictionary<LevelGraph.RobotType, int>()
    {
      { LevelGraph.RobotType.MedHulk, 0 },
      { LevelGraph.RobotType.MedLifter, 2 },
      { LevelGraph.RobotType.Spider, 3 },
      { LevelGraph.RobotType.Drone1, 5 },
      { LevelGraph.RobotType.Drone2, 7 },
      { LevelGraph.RobotType.DrillerCloak, 9 },
      { LevelGraph.RobotType.HulkCloak, 11 },
      { LevelGraph.RobotType.Supervisor, 13 },
      { LevelGraph.RobotType.SecondaryLifter, 14 },
      { LevelGraph.RobotType.HeavyDriller, 16 },
      { LevelGraph.RobotType.Gopher, 18 },
      { LevelGraph.RobotType.Platform1, 19 },
      { LevelGraph.RobotType.Platform2, 20 },
      { LevelGraph.RobotType.SmSpider, 21 },
      { LevelGraph.RobotType.FusionHulk, 22 },
      { LevelGraph.RobotType.SuperHulk, 24 },
      { LevelGraph.RobotType.LifterCloak, 25 },
      { LevelGraph.RobotType.Driller, 27 },
      { LevelGraph.RobotType.SmHulk, 28 },
      { LevelGraph.RobotType.AdvLifter, 30 },
      { LevelGraph.RobotType.Defense, 32 },
      { LevelGraph.RobotType.Centurion, 34 },
      { LevelGraph.RobotType.Giant, 36 },
      { LevelGraph.RobotType.Baboon, 38 },
    };

    /// <summary>
    /// Includes several types whose pupData entry is powerupUnused, such as Concussion, Homing and
    /// Cloak. These build with clip 0.
    /// </summary>
    public static List<LevelGraph.PowerupType> availablePowerups = new List<LevelGraph.PowerupType> {
        LevelGraph.PowerupType.ExtraLife,
        LevelGraph.PowerupType.Energy,
        LevelGraph.PowerupType.Shield,
        LevelGraph.PowerupType.Laser,
        LevelGraph.PowerupType.Concussion,
        LevelGraph.PowerupType.Concussion4,
        LevelGraph.PowerupType.QuadLaser,
        LevelGraph.PowerupType.Vulcan,
        LevelGraph.PowerupType.Spreadfire,
        LevelGraph.PowerupType.Plasma,
        LevelGraph.PowerupType.Fusion,
        LevelGraph.PowerupType.Proxbomb,
        LevelGraph.PowerupType.Homing,
        LevelGraph.PowerupType.Homing4,
        LevelGraph.PowerupType.SmartMissile,
        LevelGraph.PowerupType.Mega,
        LevelGraph.PowerupType.VulcanAmmo,
        LevelGraph.PowerupType.Cloak,
        LevelGraph.PowerupType.Invulnerability,
    };
    /// <summary>
    /// Duplicates set the odds of a uniform pick across 19 entries. Energy, Shield and VulcanAmmo
    /// are 5/19 each, Concussion is 2/19, and Concussion4 and ExtraLife are 1/19 each.
    /// </summary>
    public static List<LevelGraph.PowerupType> basicPowerups = new List<LevelGraph.PowerupType> {
        LevelGraph.PowerupType.Energy,
        LevelGraph.PowerupType.Energy,
        LevelGraph.PowerupType.Energy,
        LevelGraph.PowerupType.Energy,
        LevelGraph.PowerupType.Energy,
        LevelGraph.PowerupType.Shield,
        LevelGraph.PowerupType.Shield,
        LevelGraph.PowerupType.Shield,
        LevelGraph.PowerupType.Shield,
        LevelGraph.PowerupType.Shield,
        LevelGraph.PowerupType.VulcanAmmo,
        LevelGraph.PowerupType.VulcanAmmo,
        LevelGraph.PowerupType.VulcanAmmo,
        LevelGraph.PowerupType.VulcanAmmo,
        LevelGraph.PowerupType.VulcanAmmo,
        LevelGraph.PowerupType.Concussion,
        LevelGraph.PowerupType.Concussion,
        LevelGraph.PowerupType.Concussion4,
        LevelGraph.PowerupType.ExtraLife,
    };
    /// <summary>
    /// Holds 21 robot types; every one has a botData entry, so MakeRobot can build any of them.
    /// </summary>
    public static List<LevelGraph.RobotType> availableRobots = new List<LevelGraph.RobotType> {
        LevelGraph.RobotType.MedHulk,
        LevelGraph.RobotType.MedLifter,
        LevelGraph.RobotType.Spider,
        LevelGraph.RobotType.Drone1,
        LevelGraph.RobotType.Drone2,
        LevelGraph.RobotType.DrillerCloak,
        LevelGraph.RobotType.HulkCloak,
        LevelGraph.RobotType.Supervisor,
        LevelGraph.RobotType.SecondaryLifter,
        LevelGraph.RobotType.HeavyDriller,
        LevelGraph.RobotType.Gopher,
        LevelGraph.RobotType.Platform1,
        LevelGraph.RobotType.Platform2,
        LevelGraph.RobotType.SmSpider,
        LevelGraph.RobotType.FusionHulk,
        LevelGraph.RobotType.SuperHulk,
        LevelGraph.RobotType.LifterCloak,
        LevelGraph.RobotType.Driller,
        LevelGraph.RobotType.SmHulk,
        LevelGraph.RobotType.AdvLifter,
        LevelGraph.RobotType.Defense,
    };
    /// <summary>
    /// A uniform pick gives Drone1 and Drone2 3/8 each, and SmSpider and SmHulk 1/8 each.
    /// </summary>
    public static List<LevelGraph.RobotType> basicRobots = new List<LevelGraph.RobotType> {
      LevelGraph.RobotType.Drone1,
      LevelGraph.RobotType.Drone1,
      LevelGraph.RobotType.Drone1,
      LevelGraph.RobotType.Drone2,
      LevelGraph.RobotType.Drone2,
      LevelGraph.RobotType.Drone2,
      LevelGraph.RobotType.SmSpider,
      LevelGraph.RobotType.SmHulk
    };

    /// <summary>
    /// The enum is cast to byte for SubtypeID, so its values must fit in 0 to 255. Position and
    /// Segnum are set after the initializer; the defaults leave the object in segment 0 until
    /// PlaceObject moves it.
    /// </summary>
    public static LevelObject MakePowerup(LevelGraph.PowerupType type, FixVector position = default, short segnum = 0)
    {
      // This local shadows the static table, so the lookup names the class explicitly.
      var pupData = ObjectFactory.pupData[type];
      LevelObject obj = new LevelObject
      {
        Type = ObjectType.Powerup,
        SubtypeID = (byte)type,
        RenderType = new PowerupRenderType() { VClipNum = pupData.Item1 },
        MoveType = new NullMovementType(),
        Size = pupData.Item2
      };
      obj.Position = position;
      obj.Segnum = segnum;
      return obj;
    }

    /// <summary>
    /// Gives the robot physics movement and AI control. TextureOverride is 0xffffffff reinterpreted
    /// as the int -1 by the unchecked cast. Size is not set here, unlike MakePowerup.
    /// </summary>
    public static LevelObject MakeRobot(LevelGraph.RobotType type, FixVector position = default, short segnum = 0)
    {
      var modelNum = botData[type];
      LevelObject obj = new LevelObject
      {
        Type = ObjectType.Robot,
        SubtypeID = (byte)type,
        RenderType = new PolymodelRenderType()
        {
          ModelNum = modelNum,
          TextureOverride = unchecked((int)0xffffffff)
        },
        MoveType = new PhysicsMoveType(),
        ControlType = new AIControl()
      };
      obj.Position = position;
      obj.Segnum = segnum;
      return obj;
    }
  }
}
