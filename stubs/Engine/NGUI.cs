// Stand-in for the NGUI widgets (global namespace, as NGUI's are) that the download scene fills:
// they hold what would be drawn, for the host to read.
using System.Collections.Generic;
using UnityEngine;

public class UIWidget : MonoBehaviour
{
}

public class UILabel : UIWidget
{
    public string text = "";
}

public class UI2DSprite : UIWidget
{
    public float fillAmount = 1f;
}

public class UITextList : MonoBehaviour
{
    public readonly List<string> lines = new List<string>();

    public void Add(string text)
    {
        lines.Add(text);
    }

    // Appends to the last line.
    public void AppendText(string text)
    {
        if (lines.Count == 0)
        {
            lines.Add(text);
        }
        else
        {
            lines[lines.Count - 1] += text;
        }
    }

    // Trims these characters off the end of the last line.
    public void TrimText(string chars)
    {
        if (lines.Count > 0)
        {
            lines[lines.Count - 1] = lines[lines.Count - 1].TrimEnd(chars.ToCharArray());
        }
    }
}
