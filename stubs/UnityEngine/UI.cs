// Stand-in for the engine's UI: canvases, rect transforms laid out in screen pixels (an overlay
// canvas's world space is the screen), graphics, buttons, sliders and the event system that hit
// tests graphics and sends a left press and drags to the front-most one.
using System.Collections.Generic;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine
{
  public enum RenderMode
  {
    ScreenSpaceOverlay,
    ScreenSpaceCamera,
    WorldSpace
  }

  public class Canvas : Behaviour
  {
    public RenderMode renderMode;
    public Camera worldCamera;
  }

  public class CanvasGroup : Behaviour
  {
    public float alpha = 1f;
    public bool interactable = true;
    public bool blocksRaycasts = true;
  }

  /// <summary>
  /// Anchored at its parent's centre with a centred pivot, so anchoredPosition is its local position
  /// and rect spans sizeDelta around it.
  /// </summary>
  public class RectTransform : Transform
  {
    public Vector2 sizeDelta;

    public Vector2 anchoredPosition
    {
      get => localPosition;
      set => localPosition = value;
    }

    public Rect rect => new(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);
  }

  public static class RectTransformUtility
  {
    /// <summary>
    /// This always succeeds and ignores cam, treating the screen point as a world point. Unity
    /// projects through the camera and returns false when the point cannot reach the rectangle's
    /// plane.
    /// </summary>
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
      localPoint = rect.InverseTransformPoint(screenPoint);
      return true;
    }
  }
}

namespace UnityEngine.UI
{
  public class Graphic : Behaviour
  {
    public Color color = Color.white;
    public bool raycastTarget = true;
    public Canvas canvas => GetComponentInParent<Canvas>();
    public RectTransform rectTransform => (RectTransform)transform;
    public Rect GetPixelAdjustedRect() => rectTransform.rect;
  }

  public class Image : Graphic
  {
    public Sprite sprite;
  }

  public class RawImage : Graphic
  {
    public Rect uvRect = new(0f, 0f, 1f, 1f);
  }

  public class Button : Behaviour
  {
    public class ButtonClickedEvent : Events.UnityEvent
    {
    }

    public ButtonClickedEvent onClick = new();
  }

  public class Slider : Behaviour
  {
    public class SliderEvent : Events.UnityEvent<float>
    {
    }

    public float minValue, maxValue = 1f;
    public SliderEvent onValueChanged = new();
    [SerializeField] private float sliderValue;

    public float value
    {
      get => sliderValue;
      set
      {
        float clamped = Mathf.Clamp(value, minValue, maxValue);
        if (clamped == sliderValue) return;
        sliderValue = clamped;
        onValueChanged.Invoke(clamped);
      }
    }

    public void SetValueWithoutNotify(float input) => sliderValue = Mathf.Clamp(input, minValue, maxValue);

    internal void SetFromScreen(Vector2 screenPosition)
    {
      var rect = ((RectTransform)transform).rect;
      float x = transform.InverseTransformPoint(screenPosition).x;
      value = minValue + Mathf.InverseLerp(rect.xMin, rect.xMax, x) * (maxValue - minValue);
    }
  }
}

namespace UnityEngine.EventSystems
{
  public interface IEventSystemHandler
  {
  }

  public interface IPointerDownHandler : IEventSystemHandler
  {
    void OnPointerDown(PointerEventData eventData);
  }

  public interface IDragHandler : IEventSystemHandler
  {
    void OnDrag(PointerEventData eventData);
  }

  public class PointerEventData
  {
    public Vector2 position;
    public Camera pressEventCamera;

    public PointerEventData(EventSystem eventSystem)
    {
    }
  }

  public struct RaycastResult
  {
    public GameObject gameObject;
  }

  public class EventSystem : Behaviour
  {
    public static EventSystem current { get; set; }
    public GameObject currentSelectedGameObject { get; private set; }
    private GameObject dragTarget;

    public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

    /// <summary>
    /// Every active graphic that is a raycast target and lies under the position, front-most (last
    /// drawn) first.
    /// </summary>
    public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
    {
      var hits = new List<RaycastResult>();
      foreach (var root in EngineLoop.objects.ToArray())
        if (root.transform.parent is null) Hit(root.transform, eventData.position, hits);
      hits.Reverse();
      raycastResults.AddRange(hits);
    }

    /// <summary>
    /// CanvasGroup.blocksRaycasts is not consulted here. Unity's graphic raycaster skips graphics
    /// under a group that blocks raycasts.
    /// </summary>
    private static void Hit(Transform at, Vector2 position, List<RaycastResult> hits)
    {
      if (!at.gameObject.activeInHierarchy) return;
      if (at.GetComponent<Graphic>() is { enabled: true, raycastTarget: true } graphic &&
          graphic.rectTransform.rect.Contains(at.InverseTransformPoint(position)))
        hits.Add(new RaycastResult { gameObject = at.gameObject });
      foreach (var child in at.children) Hit(child, position, hits);
    }

    internal void Process()
    {
      var mouse = Mouse.current;
      if (mouse == null) return;
      var eventData = new PointerEventData(this) { position = mouse.position.ReadValue() };
      if (mouse.leftButton.wasPressedThisFrame)
      {
        var hits = new List<RaycastResult>();
        RaycastAll(eventData, hits);
        dragTarget = null;
        SetSelectedGameObject(null);
        if (hits.Count > 0) Press(hits[0].gameObject.transform, eventData);
      }
      else if (mouse.leftButton.isPressed && dragTarget != null) Drag(eventData);
    }

    private void Press(Transform hit, PointerEventData eventData)
    {
      for (var at = hit; at is not null; at = at.parent)
      {
        if (at.GetComponent<Button>() is Button button)
        {
          // onClick fires on the press here. Unity's Button fires it on release over the same
          // object.
          button.onClick.Invoke();
          return;
        }
        if (at.GetComponent<TMP_InputField>() is TMP_InputField field)
        {
          SetSelectedGameObject(field.gameObject);
          field.selectAll = true;
          return;
        }
        if (at.GetComponent<Slider>() != null || at.GetComponent<IPointerDownHandler>() != null)
        {
          dragTarget = at.gameObject;
          at.GetComponent<IPointerDownHandler>()?.OnPointerDown(eventData);
          at.GetComponent<Slider>()?.SetFromScreen(eventData.position);
          return;
        }
      }
    }

    private void Drag(PointerEventData eventData)
    {
      dragTarget.GetComponent<IDragHandler>()?.OnDrag(eventData);
      dragTarget.GetComponent<Slider>()?.SetFromScreen(eventData.position);
    }
  }
}
