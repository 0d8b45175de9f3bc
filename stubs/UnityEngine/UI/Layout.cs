// Stand-in for the Unity engine (headless): uGUI layout groups (settings are stored, no layout is computed).
namespace UnityEngine.UI
{
    public abstract class LayoutGroup : MonoBehaviour
    {
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint
        {
            Flexible,
            FixedColumnCount,
            FixedRowCount
        }

        private int count = 2;

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);

        public Vector2 spacing { get; set; }

        public Constraint constraint { get; set; }

        public int constraintCount
        {
            get { return count; }
            set { count = value < 1 ? 1 : value; }
        }
    }
}
