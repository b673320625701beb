// Stand-in for the engine's Input System: mouse and keyboard devices whose controls give this
// frame's state and its edges against last frame, and the game's "OpenMenu" action bound to Escape.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem
{
  public class ButtonControl
  {
    private bool next, current, previous;
    public bool isPressed => current;
    public bool wasPressedThisFrame => current && !previous;
    public bool wasReleasedThisFrame => !current && previous;

    /// <summary>
    /// The device's state from the next frame on.
    /// </summary>
    public void SetPressed(bool pressed) => next = pressed;

    internal void Update()
    {
      previous = current;
      current = next;
    }
  }

  public class Vector2Control
  {
    private Vector2 value;
    public Vector2 ReadValue() => value;
    public void SetValue(Vector2 input) => value = input;
  }

  public abstract class InputDevice
  {
    internal abstract IEnumerable<ButtonControl> Buttons { get; }
  }

  public class Mouse : InputDevice
  {
    public static Mouse current { get; internal set; }
    public readonly Vector2Control position = new(), scroll = new();
    public readonly ButtonControl leftButton = new();
    internal override IEnumerable<ButtonControl> Buttons => [leftButton];
  }

  public class Keyboard : InputDevice
  {
    public static Keyboard current { get; internal set; }
    public readonly ButtonControl escapeKey = new(), minusKey = new(), equalsKey = new(), numpadPlusKey = new(),
      numpadMinusKey = new(), ctrlKey = new(), zKey = new();
    /// <summary>
    /// Only these seven keys exist, while the Input System's Keyboard has a control for every key.
    /// </summary>
    internal override IEnumerable<ButtonControl> Buttons => [escapeKey, minusKey, equalsKey, numpadPlusKey, numpadMinusKey, ctrlKey, zKey];

    /// <summary>
    /// Types the text into the selected input field, then presses Enter.
    /// </summary>
    public void Type(string text) =>
      EventSystem.current?.currentSelectedGameObject?.GetComponent<TMP_InputField>()?.Type(text);
  }

  public class InputAction
  {
    private readonly Func<ButtonControl> control;
    public string name { get; }

    public InputAction(string name, Func<ButtonControl> control)
    {
      this.name = name;
      this.control = control;
    }

    public bool WasPressedThisFrame() => control()?.wasPressedThisFrame == true;
  }

  public class InputActionAsset
  {
    private readonly List<InputAction> actions;

    public InputActionAsset(params InputAction[] actions) => this.actions = [.. actions];

    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
      actions.Find(a => a.name == actionNameOrId) ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionNameOrId}'") : null);
  }

  public static class InputSystem
  {
    private static readonly List<InputDevice> devices = new();
    /// <summary>
    /// Holds only OpenMenu, read from Escape, rather than the project's configured actions.
    /// </summary>
    public static InputActionAsset actions { get; set; } = new(new InputAction("OpenMenu", () => Keyboard.current?.escapeKey));

    public static T AddDevice<T>() where T : InputDevice, new()
    {
      var device = new T();
      devices.Add(device);
      if (device is Mouse mouse) Mouse.current = mouse;
      if (device is Keyboard keyboard) Keyboard.current = keyboard;
      return device;
    }

    internal static void Update()
    {
      foreach (var device in devices)
        foreach (var button in device.Buttons) button.Update();
    }

    internal static void Reset()
    {
      devices.Clear();
      Mouse.current = null;
      Keyboard.current = null;
    }
  }
}
