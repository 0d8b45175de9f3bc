/*
 * Data record mapping string keys to float weights, empty until filled.
 */
using System.Collections.Generic;

public class CollectBiom : BaseKeyData
{
    public Dictionary<string, float> Weights = new Dictionary<string, float>();
}
