// Stand-in for TextMesh Pro: text graphics with font and alpha, font assets (blank placeholders),
// and an input field whose typed characters go one by one through onValidateInput.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
  public class TMP_FontAsset : Object
  {
    public Material material;
  }

  public class TMP_Text : Graphic
  {
    public string text = "";
    public TMP_FontAsset font;
    public Material fontSharedMaterial;
    public float alpha = 1f;
  }

  public class TextMeshProUGUI : TMP_Text
  {
  }

  public class TMP_InputField : Behaviour
  {
    public delegate char OnValidateInput(string text, int charIndex, char addedChar);

    public class OnChangeEvent : UnityEvent<string>
    {
    }

    public class SubmitEvent : UnityEvent<string>
    {
    }

    public OnValidateInput onValidateInput;
    public OnChangeEvent onValueChanged = new();
    public SubmitEvent onEndEdit = new();
    [SerializeField] private string fieldText = "";
    internal bool selectAll;

    public string text
    {
      get => fieldText;
      set
      {
        if (fieldText == value) return;
        fieldText = value;
        onValueChanged.Invoke(value);
      }
    }

    public void SetTextWithoutNotify(string input) => fieldText = input;

    /// <summary>
    /// Typed characters, then Enter. A focusing click selects all, so the first accepted character
    /// replaces the text.
    /// </summary>
    internal void Type(string typed)
    {
      foreach (char added in typed)
      {
        string current = selectAll ? "" : fieldText;
        char accepted = onValidateInput == null ? added : onValidateInput(current, current.Length, added);
        if (accepted == '\0') continue;
        selectAll = false;
        text = current + accepted;
      }
      selectAll = false;
      onEndEdit.Invoke(fieldText);
    }
  }
}
