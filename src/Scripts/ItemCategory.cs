/*
 * Init rebuilds ItemsList from the ';'-separated Items string and skips empty pieces, so "A;;B;"
 * gives [A, B]; calling it again replaces the list rather than appending to it.
 */
using System.Collections.Generic;

public class ItemCategory : BaseKeyData
{
    public string Items = string.Empty;
    public List<string> ItemsList = new List<string>();

    public void Init()
    {
        ItemsList = new List<string>();
        foreach (string item in Items.Split(';'))
        {
            if (item.Length > 0)
            {
                ItemsList.Add(item);
            }
        }
    }
}
