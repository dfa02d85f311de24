// Stand-in for TextMeshPro (namespace TMPro), which can't be had here: a text component that keeps
// its text, nothing drawn.
namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text { get; set; }
    }
}
