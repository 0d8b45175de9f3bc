/*
 * Static strings naming the static data sheet ID and the data path.
 */
using Newtonsoft.Json;


public class Config
{
	public static string StaticDataSheetID = "YOUR_STATIC_DATA_SHEET_ID";
	public static string StaticDataPath = "staticdata";
}
