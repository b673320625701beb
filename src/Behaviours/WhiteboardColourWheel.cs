/*
 * Turns presses and drags on a circular wheel into a hue and a saturation, and keeps brightness as
 * a separate value. After every change it raises ColourChanged with the resulting RGB colour. Hue
 * comes from the angle around the wheel centre and saturation from the distance to it.
 * ChooseColour runs the same mapping backwards to place the marker for a given colour.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace DrawableWhiteboard.Behaviours;

public class WhiteboardColourWheel : MonoBehaviour, IPointerDownHandler, IDragHandler {
  [SerializeField]
  private RectTransform wheelRect;
  [SerializeField]
  private RectTransform selectionMarker;

  private float hue;
  private float saturation;

  internal float Brightness;

  public event System.Action<Color>? ColourChanged;

  public void OnPointerDown(PointerEventData eventData) {
    MoveMarker(eventData);
  }

  public void OnDrag(PointerEventData eventData) {
    MoveMarker(eventData);
  }

  public void ChooseColour(Color colour) {
    Color.RGBToHSV(colour, out hue, out saturation, out Brightness);

    float angle = hue * Mathf.PI * 2f;
    float markerRadius = Mathf.Min(wheelRect.rect.width, wheelRect.rect.height) * 0.5f;
    // This is the inverse of MoveMarker: hue 0.25 gives angle π/2, so at full saturation the
    // marker sits straight above the centre, one wheel radius away.
    selectionMarker.anchoredPosition = markerRadius * saturation * new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

    ColourChanged?.Invoke(Color.HSVToRGB(hue, saturation, Brightness));
  }

  public void ChangeBrightness(float value) {
    Brightness = Mathf.Clamp01(value);
    ColourChanged?.Invoke(Color.HSVToRGB(hue, saturation, Brightness));
  }

  private void MoveMarker(PointerEventData eventData) {
    if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
      wheelRect, eventData.position, eventData.pressEventCamera, out Vector2 localPoint))
      return;

    float radius = Mathf.Min(wheelRect.rect.width, wheelRect.rect.height) * 0.5f;
    Vector2 selectedPoint = Vector2.ClampMagnitude(localPoint, radius);

    selectionMarker.anchoredPosition = selectedPoint;
    saturation = Mathf.Clamp01(selectedPoint.magnitude / radius);
    // Atan2 returns −π..π, so dividing by 2π gives −0.5..0.5, and Repeat wraps negative values.
    // For example, a point straight below the centre gives −0.25, which becomes hue 0.75.
    hue = Mathf.Repeat(Mathf.Atan2(selectedPoint.y, selectedPoint.x) / (Mathf.PI * 2f), 1f);

    ColourChanged?.Invoke(Color.HSVToRGB(hue, saturation, Brightness));
  }
}
