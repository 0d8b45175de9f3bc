/*
 * Records one cat outcome (type, money, whether it succeeded, a type-match flag and a
 * stats-exclusion flag) and serializes it by hand with a $type tag naming the class.
 */
using System;
using Newtonsoft.Json;
using System.IO;
using Random = System.Random;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class CatAdvData {
	public string CatType;
	public int Money;
	public bool Result;
	public bool CorrectType = true;
	public bool IgnoredByStats;
	protected string prevSave = string.Empty;
	protected bool prevSaveValid;

	public CatAdvData() {
	}
	public CatAdvData(string catType, int money, bool summoned, bool correctType, bool ignoredByStats = false) {
		CatType = catType;
		Money = money;
		Result = summoned;
		CorrectType = correctType;
		IgnoredByStats = ignoredByStats;
	}
	

	/// <summary>
	/// Writes all five fields every time. After the first call the cached string is returned, and
	/// nothing in this class clears prevSaveValid, so field changes made later do not show in later
	/// output.
	/// </summary>
	public string ToJson(JsonSerializer serializer) {
        if (prevSaveValid) {
          return prevSave;
        }
        var s = this;
        StringWriter sw = new StringWriter();
        using (JsonTextWriter writer = new JsonTextWriter(sw)) {
          writer.WriteStartObject();
          writer.WritePropertyName("$type");
          writer.WriteValue("CatAdvData, Assembly-CSharp");
          writer.WritePropertyName("CatType");
          writer.WriteValue(s.CatType);
          writer.WritePropertyName("Money");
          writer.WriteValue(s.Money);
          writer.WritePropertyName("Result");
          writer.WriteValue(s.Result);
          writer.WritePropertyName("CorrectType");
          writer.WriteValue(s.CorrectType);
          writer.WritePropertyName("IgnoredByStats");
          writer.WriteValue(s.IgnoredByStats);
          writer.WriteEndObject();
          prevSave = sw.ToString();
          prevSaveValid = true;
          return prevSave;
        }
      }
}
