// Stand-in for the game's structures (StructureManager, StructureBrain and the Structures_* kinds),
// written from what src/ calls.
using System.Collections.Generic;
using System.Linq;

public class StructuresData
{
    public int ID;
    public StructureBrain.TYPES Type;
    public FollowerLocation Location = FollowerLocation.Base;
    public bool Rotten;
    public bool Burned;
    public bool IsSapling;
}

public class StructureBrain
{
    public enum TYPES
    {
        FARMER_STATION, LUMBERJACK_STATION, MINER_STATION, REFINERY, KITCHEN, MEAL, TREE, BUILD_SITE,
        BUILD_SITE_PROJECT, SHRINE, TEMPLE, PUB
    }

    public StructuresData Data;
    public bool ReservedForTask;

    internal static StructureBrain Create(TYPES type) => type switch
    {
        TYPES.FARMER_STATION => new Structures_FarmerStation(),
        TYPES.LUMBERJACK_STATION => new Structures_LumberjackStation(),
        TYPES.MINER_STATION => new Structures_MinerStation(),
        TYPES.REFINERY => new Structures_Refinery(),
        TYPES.KITCHEN => new Structures_Kitchen(),
        TYPES.MEAL => new Structures_Meal(),
        TYPES.TREE => new Structures_Tree(),
        TYPES.BUILD_SITE => new Structures_BuildSite(),
        TYPES.BUILD_SITE_PROJECT => new Structures_BuildSiteProject(),
        _ => new StructureBrain(),
    };
}

public class Structures_FarmerStation : StructureBrain { }
public class Structures_LumberjackStation : StructureBrain { }
public class Structures_MinerStation : Structures_LumberjackStation { }
public class Structures_Refinery : StructureBrain { }
public class Structures_Kitchen : StructureBrain { }
public class Structures_BuildSite : StructureBrain { }
public class Structures_BuildSiteProject : StructureBrain { }

public class Structures_Meal : StructureBrain
{
    public bool CanEat() => !Data.Rotten && !Data.Burned;
}

public class Structures_Tree : StructureBrain
{
    public bool TreeChopped;
}

public static class StructureManager
{
    internal static readonly List<StructureBrain> Structures = new List<StructureBrain>();
    private static int nextID = 100;

    internal static StructureBrain Add(StructureBrain.TYPES type, FollowerLocation location)
    {
        StructureBrain structure = StructureBrain.Create(type);
        structure.Data = new StructuresData { ID = nextID++, Type = type, Location = location };
        Structures.Add(structure);
        return structure;
    }

    internal static void Reset() { Structures.Clear(); nextID = 100; }

    internal static IEnumerable<StructureBrain> StructuresAt(FollowerLocation location) =>
        Structures.Where(structure => structure.Data.Location == location).ToList();

    /// <summary>Adds the structures of exactly this kind that stand at the location.</summary>
    public static bool TryGetAllStructuresOfType<T>(ref List<T> structures, FollowerLocation location) where T : StructureBrain
    {
        structures ??= new List<T>();
        foreach (StructureBrain structure in StructuresAt(location))
            if (structure.GetType() == typeof(T)) structures.Add((T)structure);
        return structures.Count > 0;
    }

    public static T GetStructureByID<T>(int ID) where T : StructureBrain =>
        Structures.FirstOrDefault(structure => structure.Data.ID == ID) as T;
}
