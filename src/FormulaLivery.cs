/*
 * Recolours a car's paint slots. On enable and on every inspector edit, it visits every child
 * renderer, including inactive ones. It changes only material slots whose name starts with
 * "Paint_". Colours are written through per-slot MaterialPropertyBlocks, so shared material assets
 * keep their own colours. A non-negative pattern also swaps those slots onto a pattern shader and
 * passes the pattern and region values to it.
 */
using UnityEngine;

[ExecuteAlways]
public sealed class FormulaLivery : MonoBehaviour
{
    public Color bodyColor = new Color(0.68f, 0.72f, 0.74f);
    public Color wingColor = new Color(0.07f, 0.09f, 0.10f);
    public Color accentColor = new Color(0.00f, 0.74f, 0.64f);
    /// <summary>
    /// At -1 the existing shader is kept; at zero or above, slots on another shader get a new
    /// material from Resources.
    /// </summary>
    public int pattern = -1;
    public Color trimColor = new Color(0.90f, 0.85f, 0.70f);
    /// <summary>
    /// At 1, renderers named with "Mirror" or "Camera" take the trim colour instead of their region
    /// colour.
    /// </summary>
    public int teammate;
    [Tooltip("Optional custom 4096px livery atlas aligned to the supplied UV guides.")]
    public Texture2D liveryAtlas;

    void OnEnable() { Apply(); }
    void OnValidate() { Apply(); }

    [ContextMenu("Apply Livery")]
    public void Apply()
    {
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                string key = mats[i].name;
                if (!key.StartsWith("Paint_")) continue;
                if (pattern >= 0 && mats[i].shader.name != "ZenneVik/OwlTeamPaint")
                {
                    // The new material keeps the old name, so the "Paint_" and region tests still
                    // match on later calls, and the array is written back for the swap to take
                    // effect.
                    mats[i] = new Material(Resources.Load<Shader>("Shaders/OwlTeamPaint")) {
                        name = key };
                    r.sharedMaterials = mats;
                }
                // The "01_" test runs first, so "Paint_02_Wing" gets wingColor but a name holding
                // both tags gets bodyColor.
                Color c = key.Contains("01_") ? bodyColor : key.Contains("02_") ? wingColor : accentColor;
                var block = new MaterialPropertyBlock();
                // Reading the slot's block first keeps any other properties already set on it.
                r.GetPropertyBlock(block, i);
                block.SetColor("_Trim", trimColor);
                block.SetColor("_Accent", teammate == 1 && r.name.Contains("Mirror") ? trimColor : accentColor);
                block.SetFloat("_Pattern", pattern);
                block.SetFloat("_Region", key.Contains("01_") ? 0 : key.Contains("02_") ? 1 : 2);
                // This runs after _Accent is set, so a teammate-1 mirror gets trim for both its
                // base and accent colours.
                if (teammate == 1 && (r.name.Contains("Mirror") || r.name.Contains("Camera"))) c = trimColor;
                block.SetColor("_Color", c);
                block.SetColor("_BaseColor", c);
                if (liveryAtlas != null)
                {
                    block.SetTexture("_MainTex", liveryAtlas);
                    block.SetTexture("_BaseMap", liveryAtlas);
                }
                r.SetPropertyBlock(block, i);
            }
        }
    }
}
