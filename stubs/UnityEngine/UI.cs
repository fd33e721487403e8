// Stand-in for Unity (uGUI and TextMeshPro as data): Graphic, Image, LayoutElement, Canvas, TMP_Text.
using UnityEngine;

namespace UnityEngine
{
    [RequireRect]
    public sealed class Canvas : Behaviour { }
}

namespace UnityEngine.UI
{
    [RequireRect]
    public abstract class Graphic : Behaviour
    {
        private static Material _default;
        private Material _material;
        public RectTransform rectTransform => (RectTransform)transform;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        // Without its own material a graphic uses the default UI material, as in Unity.
        public Material material
        {
            get => _material ?? (_default ??= new Material(Shader.Find("UI/Default")) { name = "Default UI Material" });
            set => _material = value;
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1;
        public bool preserveAspect { get; set; }
    }

    [RequireRect]
    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
    }
}

namespace TMPro
{
    // Low byte: 1 left, 2 centre; high byte: 1 top, 2 middle.
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public sealed class TMP_FontAsset : Object { }
    public sealed class TMP_SpriteAsset : Object { }

    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TMP_SpriteAsset spriteAsset { get; set; }
        public Bounds textBounds { get; private set; }

        // Placed in the rect by the alignment: top-left or centred.
        public void ForceMeshUpdate()
        {
            Vector2 size = Measure();
            Rect r = rectTransform.rect;
            int h = (int)alignment & 0xFF, v = (int)alignment & 0xFF00;
            float x = h == 1 ? r.xMin + size.x / 2 : r.center.x;
            float y = v == 256 ? r.yMax - size.y / 2 : r.center.y;
            textBounds = new Bounds(new Vector3(x, y, 0), new Vector3(size.x, size.y, 0));
        }

        // Rich text tags take no room; each character is 0.55 em wide and a line 1.2 em high.
        private Vector2 Measure()
        {
            string[] lines = System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = System.Math.Max(longest, line.Length);
            return longest == 0 ? Vector2.zero : new Vector2(longest * fontSize * 0.55f, lines.Length * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
