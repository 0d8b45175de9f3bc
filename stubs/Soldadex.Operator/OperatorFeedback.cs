// Stands in for one OperatorTools feedback report (what SendFeedback would upload): kept in memory only.
using UnityEngine;

namespace Soldadex.Operator
{
    public class OperatorFeedback
    {
        public Texture2D Screenshot;
        public byte[] Save;
        public string Text;
        public string Keyword;
        public string Time;
        public string Version;
        public string Specs;
    }
}
