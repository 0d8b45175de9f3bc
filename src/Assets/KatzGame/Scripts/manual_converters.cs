/*
 * Rebuilds a ResourceBuilding from JSON: the whole object is loaded into a JObject, scalar
 * properties are parsed from their string form and nested values go through
 * Logic.DeserializeObject.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class ResourceBuildingJsonManualConverter : GlobalSettings.JsonManualConverter
{
  /// <summary>
  /// Reading is enabled so Json.NET routes deserialization through ReadJson.
  /// </summary>
  public override bool CanRead => true;

  public override object ReadJson(
    JsonReader reader,
    System.Type objectType,
    object existingValue,
    JsonSerializer serializer)
  {
    // Loading the object lets properties be read by name in any order.
    JObject jobject = JObject.Load(reader);
    ResourceBuilding resourceBuilding = new ResourceBuilding();
    // A missing required property yields null from the indexer, and calling ToString on it throws.
    resourceBuilding.CollectedKey = jobject["CollectedKey"].ToString();
    resourceBuilding.curGrowProgress = float.Parse(jobject["curGrowProgress"].ToString());
    resourceBuilding.curChangeTime = int.Parse(jobject["curChangeTime"].ToString());
    resourceBuilding.Tier = int.Parse(jobject["Tier"].ToString());
    resourceBuilding.curSpawnTime = int.Parse(jobject["curSpawnTime"].ToString());
    resourceBuilding.RData = Logic.DeserializeObject<ResourceData>(jobject["RData"].ToString());
    resourceBuilding.Coordinate = Logic.DeserializeObject<UnityEngine.Vector3Int>(jobject["Coordinate"].ToString());
    resourceBuilding.Angle = int.Parse(jobject["Angle"].ToString());
    resourceBuilding.tiles = Logic.DeserializeObject<UnityEngine.Vector3Int[]>(jobject["tiles"].ToString());
    resourceBuilding.Coordinate = Logic.DeserializeObject<UnityEngine.Vector3Int>(jobject["Coordinate"].ToString());
    // The presence of the key alone sets the flag, matching writers that omit false flags.
    if (jobject["Locked"] != null)
      resourceBuilding.Locked = true;
    if (jobject["LockedInEditor"] != null)
      resourceBuilding.LockedInEditor = true;
    resourceBuilding.Time = int.Parse(jobject["Time"].ToString());
    return (object) resourceBuilding;
  }
}
