/*
 * Simulates key presses and mouse input inside the running game. A key press goes two ways. It
 * records down and up frames in the static Keys table, which Harmony postfixes on BepInEx's input
 * wrapper read. When a keyboard exists it also queues Input System key events from a coroutine.
 * The calling thread then polls the frame count until the release frame has passed and removes the
 * entries. Scroll and drag go through RunMouse, which starts a coroutine that queues one complete
 * mouse state per frame and waits on an event that Wrap sets at the end. Both the key path and the
 * mouse path keep raising OwnerControl.SimulatingUntilFrame while they run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Lib.GAB.Tools;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace ValAgentBridge.Tools
{
  /// <summary>
  /// Simulated keyboard and mouse, for exploring the running game the way a person would:
  /// `input/press_key` covers the game's keyboard controls and most mods' hotkeys (they go
  /// through BepInEx's input wrapper); `input/scroll` and `input/drag` cover the mouse, for
  /// the map, sliders and anything else that reads the pointer.
  ///
  /// The mouse tools queue complete mouse states through the Input System, one per frame.
  /// Mods polling UnityEngine.Input directly are not covered.
  /// </summary>
  public class InputTools
  {
    [Tool("input/press_key", Description =
      "Press a key (with optional modifiers) for a moment, as if typed: F11, Escape, Tab, " +
      "Alpha1 / 1, LeftShift, ... Reaches the game's controls and mod hotkeys set up through BepInEx (most mods); not mods " +
      "that read UnityEngine.Input directly. Returns once the key is released.")]
    public object PressKey(
        [ToolParameter(Description = "Key name (Unity KeyCode, e.g. F11, Escape, Return, A, Alpha1 or 1)")] string key,
        [ToolParameter(Description = "Modifiers held with it, comma separated: ctrl, shift, alt (or KeyCode names)")] string modifiers = "",
        [ToolParameter(Description = "Frames to hold the key (default 2)")] int holdFrames = 2)
    {
      // Names are checked before anything is queued, so a bad modifier leaves no key half pressed.
      if (!TryKey(key, out KeyCode code))
        return new { success = false, error = $"Unknown key '{key}'. Use Unity KeyCode names, e.g. F11, Escape, Return, A, Alpha1." };

      var mods = new List<KeyCode>();
      // Splitting on ',', '+' and ' ' accepts "ctrl+shift" as well as "ctrl, shift"; an empty
      // string gives no modifiers.
      foreach (string m in modifiers.Split(new[] { ',', '+', ' ' }, StringSplitOptions.RemoveEmptyEntries))
      {
        if (!TryKey(m, out KeyCode modifier))
          return new { success = false, error = $"Unknown modifier '{m}'. Use ctrl, shift, alt or KeyCode names." };
        mods.Add(modifier);
      }

      // Modifiers come first and the key last, so the answer reads e.g. "LeftControl+F11".
      var all = mods.Concat(new[] { code }).ToList();
      holdFrames = Mathf.Clamp(holdFrames, 1, 600);

      int releaseFrame;
      bool gameControls;
      try
      {
        (releaseFrame, gameControls) = MainThreadDispatcher.Run(() =>
        {
          EnsurePatched();
          // With frameCount 100 and holdFrames 2, the key is down at 101 and up at 103, so GetKey
          // is true on frames 101 and 102 and GetKeyUp fires at 103. Modifiers start one frame
          // earlier, at 100, so they are already held when the key goes down.
          int down = Time.frameCount + 1;   // from the next update
          int up = down + holdFrames;
          foreach (KeyCode k in all)
            Keys[k] = new Simulated { down = mods.Contains(k) ? down - 1 : down, up = up };
          // Without an Input System keyboard only the patched BepInEx path is used, and
          // gameControls is reported false.
          bool sysInput = Keyboard.current != null;
          // Max keeps a later frame set by an overlapping press or mouse routine; the +3 keeps the
          // flag up a few frames past release.
          OwnerControl.SimulatingUntilFrame = Math.Max(OwnerControl.SimulatingUntilFrame, up + 3);
          if (sysInput)
            MainThreadDispatcher.Instance.StartCoroutine(PressInputSystem(all, up));
          return (up, sysInput);
        }, timeoutMs: 5000);
      }
      catch (Exception ex)
      {
        return new { success = false, error = ex.GetBaseException().Message };
      }

      // Wait here until the game has passed the release frame.
      DateTime deadline = DateTime.UtcNow.AddSeconds(30);
      while (DateTime.UtcNow < deadline)
      {
        Thread.Sleep(20);
        // Breaks only once the game is past the up frame, so the GetKeyUp frame has been
        // processed. Each poll waits at most 2 s, and the whole wait at most 30 s.
        try { if (MainThreadDispatcher.Run(() => Time.frameCount, timeoutMs: 2000) > releaseFrame) break; }
        catch (TimeoutException) { /* game paused? keep waiting until the deadline */ }
      }

      // Make sure nothing stays held: a stray key would be worse than the press not being seen.
      try
      {
        MainThreadDispatcher.Run(() =>
        {
          // Removal runs even when the deadline ran out, so no entry outlives the call.
          foreach (KeyCode k in all) Keys.Remove(k);
          return 0;
        }, timeoutMs: 5000);
      }
      catch (Exception) { }

      ValAgentBridgePlugin.ModLogger.LogInfo($"input/press_key: {string.Join("+", all)}");
      // modHotkeys and note tell the caller whether the BepInEx patch is in place, or why it
      // failed.
      return new
      {
        success = true,
        pressed = string.Join("+", all),
        gameControls,
        modHotkeys = _patched,
        note = _patchProblem
      };
    }

    [Tool("input/scroll", Description =
      "Turn the mouse wheel, as if by hand: map zoom (positive = up = zoom in), build-menu " +
      "tabs, lists. Optional x/y put the pointer there first (fractions of the screen, 0,0 = " +
      "top left). With the large map open the answer gives its zoom before and after. Returns " +
      "when done.")]
    public object Scroll(
        [ToolParameter(Description = "Wheel notches: positive = up (map zooms in), negative = down")] int notches,
        [ToolParameter(Description = "Pointer x as a fraction of the screen width (0 = left, 1 = right); leave out to keep it where it is")] float x = -1,
        [ToolParameter(Description = "Pointer y as a fraction of the screen height (0 = top, 1 = bottom)")] float y = -1,
        [ToolParameter(Description = "Wheel value per notch (default: what the game gets from a real wheel)")] float perNotch = 0)
    {
      if (notches == 0)
        return new { success = false, error = "notches must not be 0." };
      // Zero is rejected rather than clamped; otherwise the value is limited to ±50 notches.
      notches = Mathf.Clamp(notches, -50, 50);

      return RunMouse(
          () => ScrollRoutine(notches, x, y, perNotch),
          maxSeconds: Math.Abs(notches) * 3 + 10,
          what: $"scroll {notches}");
    }

    [Tool("input/drag", Description =
      "Drag with a mouse button held, as if by hand: pan the large map, move a slider or an item. " +
      "Points are fractions of the screen (0,0 = top left, 1,1 = bottom right). With the large map " +
      "open the answer gives how far the map moved. Returns when done.")]
    public object Drag(
        [ToolParameter(Description = "Start x (fraction of screen width)")] float fromX,
        [ToolParameter(Description = "Start y (fraction of screen height, 0 = top)")] float fromY,
        [ToolParameter(Description = "End x")] float toX,
        [ToolParameter(Description = "End y")] float toY,
        [ToolParameter(Description = "left, right or middle (default left)")] string button = "left",
        [ToolParameter(Description = "How long the move takes in seconds (default 0.5)")] float seconds = 0.5f)
    {
      MouseButton which;
      switch (button.Trim().ToLowerInvariant())
      {
        case "left":   which = MouseButton.Left; break;
        case "right":  which = MouseButton.Right; break;
        case "middle": which = MouseButton.Middle; break;
        default: return new { success = false, error = "button is left, right or middle." };
      }
      seconds = Mathf.Clamp(seconds, 0.05f, 10f);

      return RunMouse(
          () => DragRoutine(new Vector2(fromX, fromY), new Vector2(toX, toY), which, seconds),
          maxSeconds: seconds + 10,
          what: $"drag {button} ({fromX:F2},{fromY:F2}) -> ({toX:F2},{toY:F2})");
    }

    /// <summary>
    /// Starts a mouse routine on the game thread and waits for it to finish, reading the large
    /// map's state before and after.
    /// </summary>
    private static object RunMouse(Func<IEnumerator> routine, float maxSeconds, string what)
    {
      var done = new ManualResetEventSlim(false);
      object map = null;
      string problem = null;

      try
      {
        // The pointer check, the first map read and the coroutine start all happen in one call;
        // map is filled in through the closure.
        problem = MainThreadDispatcher.Run(() =>
        {
          if (Mouse.current == null) return "No mouse device in the game.";
          map = MapState();
          MainThreadDispatcher.Instance.StartCoroutine(Wrap(routine(), done));
          return null;
        }, timeoutMs: 5000);
      }
      catch (Exception ex)
      {
        problem = ex.GetBaseException().Message;
      }
      if (problem != null) return new { success = false, error = problem };

      // done is set by Wrap's finally block, whether the routine finished or threw.
      if (!done.Wait(TimeSpan.FromSeconds(maxSeconds)))
        return new { success = false, error = "The game did not finish the mouse input in time (paused or loading?)." };

      object mapAfter = null;
      // A failed second map read is ignored; mapAfter stays null and the input still counts as
      // done.
      try { mapAfter = MainThreadDispatcher.Run(MapState, timeoutMs: 3000); }
      catch (Exception) { /* dialog in the way; the state above still counts */ }

      ValAgentBridgePlugin.ModLogger.LogInfo($"input/{what}");
      return new { success = true, did = what, mapBefore = map, mapAfter = mapAfter };
    }

    /// <summary>
    /// Runs the routine step by step, keeping the simulation flag up while it runs, and signals
    /// when it has ended.
    /// </summary>
    private static IEnumerator Wrap(IEnumerator inner, ManualResetEventSlim done)
    {
      try
      {
        while (true)
        {
          // Refreshed before every step, so the flag always reaches at least three frames past the
          // current one while the routine runs.
          OwnerControl.SimulatingUntilFrame = Math.Max(OwnerControl.SimulatingUntilFrame, Time.frameCount + 3);
          bool more;
          // MoveNext is called inside its own try because a yield cannot sit in a try that has a
          // catch. An exception ends the routine early instead of escaping the coroutine.
          try { more = inner.MoveNext(); }
          catch (Exception ex)
          {
            ValAgentBridgePlugin.ModLogger.LogWarning("Simulated mouse input failed: " + ex.Message);
            break;
          }
          if (!more) break;
          yield return inner.Current;
        }
      }
      finally
      {
        // Raising the flag once more on exit keeps it up for the last queued state, and setting
        // done releases RunMouse without waiting out its timeout.
        OwnerControl.SimulatingUntilFrame = Math.Max(OwnerControl.SimulatingUntilFrame, Time.frameCount + 3);
        done.Set();
      }
    }

    // ---- shared bits ---------------------------------------------------------

    /// <summary>The large map's zoom and offset, when it is open; null otherwise.</summary>
    private static object MapState()
    {
      Minimap map = Minimap.instance;
      // Missing reflected fields give null rather than an exception.
      if (map == null || !Minimap.IsOpen() || MapZoom == null || MapOffset == null)
        return null;
      Vector3 center = MapOffset(map);
      // Zoom is rounded to 4 places and the offset to whole units; only x and z are reported.
      return new { zoom = Math.Round(MapZoom(map), 4), offsetX = Math.Round(center.x), offsetZ = Math.Round(center.z) };
    }

    /// <summary>Screen fraction (0,0 top left) to pixels, clamped to the screen.</summary>
    private static Vector2 ToScreen(Vector2 fraction)
    {
      // Pixel y counts up from the bottom, so y is flipped. On 1920x1080, (0.25, 0.1) gives (480,
      // 972).
      return new Vector2(
          Mathf.Clamp01(fraction.x) * Screen.width,
          (1f - Mathf.Clamp01(fraction.y)) * Screen.height);
    }

    /// <summary>
    /// Queues one mouse state, with the given button held if any.
    /// </summary>
    private static void QueueMouse(Vector2 position, Vector2 delta, Vector2 scroll, MouseButton? held)
    {
      Mouse mouse = Mouse.current;
      if (mouse == null) return;

      // Every state is complete, so a button not set here is released; leaving held null is how a
      // drag lets go.
      var state = new MouseState { position = position, delta = delta, scroll = scroll };
      if (held.HasValue) state = state.WithButton(held.Value, true);

      InputSystem.QueueStateEvent(mouse, state);
    }

    private static IEnumerator ScrollRoutine(int notches, float x, float y, float perNotch)
    {
      Mouse mouse = Mouse.current;
      // The pointer moves only when both x and y are given (≥ 0); the default -1 keeps the current
      // position.
      Vector2 pos = (x >= 0 && y >= 0) ? ToScreen(new Vector2(x, y)) : mouse.position.ReadValue();
      // The default per notch depends on the Input System scroll setting: 1 when it is
      // UniformAcrossAllPlatforms, otherwise 120.
      if (perNotch <= 0)
        perNotch = InputSystem.settings.scrollDeltaBehavior == InputSettings.ScrollDeltaBehavior.UniformAcrossAllPlatforms ? 1f : 120f;

      // The first frame only places the pointer, so the wheel events arrive at the target
      // position.
      QueueMouse(pos, Vector2.zero, Vector2.zero, null);
      yield return null;

      for (int i = 0; i < Math.Abs(notches); i++)
      {
        // Only the sign of notches matters here, e.g. -3 gives three states of scroll y =
        // -perNotch, each followed by zero scroll.
        QueueMouse(pos, Vector2.zero, new Vector2(0, Math.Sign(notches) * perNotch), null);
        yield return null;
        QueueMouse(pos, Vector2.zero, Vector2.zero, null);
        yield return null;
        yield return null;   // a beat between notches, so the game reads them as separate wheel ticks
      }
    }

    private static IEnumerator DragRoutine(Vector2 from, Vector2 to, MouseButton button, float seconds)
    {
      Vector2 start = ToScreen(from);
      Vector2 end = ToScreen(to);
      Vector2 last = start;

      // The pointer moves to the start unpressed and holds there for two frames before the button
      // goes down.
      QueueMouse(start, Vector2.zero, Vector2.zero, null);
      yield return null;
      yield return null;

      QueueMouse(start, Vector2.zero, Vector2.zero, button);
      float t0 = Time.unscaledTime;
      // Unscaled time keeps the wait and the move running when the game's time scale is 0.
      while (Time.unscaledTime - t0 < 0.1f)   // hold still a moment so the press registers before moving
        yield return null;

      t0 = Time.unscaledTime;
      float t;
      do
      {
        // t comes from elapsed real time, so the speed does not depend on frame rate. Each state's
        // delta matches its actual position change. The do-while always ends with a state at t =
        // 1, exactly on the end point.
        t = Mathf.Clamp01((Time.unscaledTime - t0) / seconds);
        Vector2 now = Vector2.Lerp(start, end, t);
        QueueMouse(now, now - last, Vector2.zero, button);
        last = now;
        yield return null;
      }
      while (t < 1);

      // The button stays down one more frame at the end, then is released, followed by one quiet
      // frame.
      QueueMouse(end, Vector2.zero, Vector2.zero, button);
      yield return null;
      QueueMouse(end, Vector2.zero, Vector2.zero, null);
      yield return null;
      yield return null;
    }

    // ---- keyboard ----

    private sealed class Simulated { public int down; public int up; }
    /// <summary>
    /// Keys is read by the postfixes on every call into the input wrapper; the Count check is a
    /// quick exit when nothing is simulated.
    /// </summary>
    private static readonly Dictionary<KeyCode, Simulated> Keys = new Dictionary<KeyCode, Simulated>();
    /// <summary>
    /// Once either field is set, EnsurePatched returns at once, so a failed patch is not retried.
    /// </summary>
    private static bool _patched;
    private static string _patchProblem;

    private static bool TryKey(string name, out KeyCode key)
    {
      string n = name.Trim();
      switch (n.ToLowerInvariant())
      {
        // These aliases map to the left-hand keys.
        case "ctrl": case "control": key = KeyCode.LeftControl; return true;
        case "shift": key = KeyCode.LeftShift; return true;
        case "alt": key = KeyCode.LeftAlt; return true;
        case "enter": key = KeyCode.Return; return true;
        case "esc": key = KeyCode.Escape; return true;
      }
      // A single digit becomes e.g. Alpha1, the top-row key.
      if (n.Length == 1 && char.IsDigit(n[0])) n = "Alpha" + n;   // "1" is not a KeyCode
      // Parsing ignores case; None and mouse or joystick codes are rejected because they are not
      // keyboard keys.
      return Enum.TryParse(n, true, out key) && key != KeyCode.None && !key.ToString().StartsWith("Mouse") && !key.ToString().StartsWith("Joystick");
    }

    /// <summary>Presses the keys on the new Input System device while they are held.</summary>
    private static IEnumerator PressInputSystem(List<KeyCode> keys, int releaseFrame)
    {
      // Keys with no Input System equivalent are dropped, so they reach only the patched path.
      var controls = keys.Select(ToInputSystem).Where(k => k != Key.None).ToList();
      // All keys go down in one event, and all are released one frame before the release frame.
      Queue(controls, 1f);
      while (Time.frameCount < releaseFrame - 1) yield return null;
      Queue(controls, 0f);
    }

    private static void Queue(List<Key> keys, float value)
    {
      Keyboard kb = Keyboard.current;
      if (kb == null || keys.Count == 0) return;

      // The event starts from the keyboard's current state, so keys not in the list keep their
      // present values; using frees the temporary buffer.
      using (StateEvent.From(kb, out InputEventPtr ev, Allocator.Temp))
      {
        foreach (Key k in keys)
          kb[k].WriteValueIntoEvent(value, ev);

        InputSystem.QueueEvent(ev);
      }
    }

    private static Key ToInputSystem(KeyCode code)
    {
      string n = code.ToString();
      // Alpha1 becomes Digit1 and Keypad5 becomes Numpad5; the length check leaves longer names
      // such as KeypadEnter to the table below.
      if (n.StartsWith("Alpha")) n = "Digit" + n.Substring(5);
      else if (n.StartsWith("Keypad") && n.Length == 7 && char.IsDigit(n[6])) n = "Numpad" + n.Substring(6);
      // These keys are spelled differently in the two enums.
      n = n == "Return" ? "Enter"
        : n == "LeftControl" ? "LeftCtrl"
        : n == "RightControl" ? "RightCtrl"
        : n == "BackQuote" ? "Backquote"
        : n == "KeypadEnter" ? "NumpadEnter"
        : n;
      // An unknown name gives Key.None, which the caller filters out.
      return Enum.TryParse(n, true, out Key key) ? key : Key.None;
    }

    /// <summary>
    /// Patches BepInEx's input wrapper (the layer mods read through) so a simulated press
    /// is answered while it is held. Without this the tool can only reach the game's own bindings.
    /// </summary>
    private static void EnsurePatched()
    {
      if (_patched || _patchProblem != null) return;
      try
      {
        // The runtime type of UnityInput.Current is patched, so the implementation that is
        // actually active gets the postfixes.
        Type type = BepInEx.UnityInput.Current.GetType();
        var harmony = new Harmony("TeldeNor.ValAgentBridge.input");
        foreach (var (method, postfix) in new[]
        {
          ("GetKey", nameof(KeyPostfix)),
          ("GetKeyDown", nameof(KeyDownPostfix)),
          ("GetKeyUp", nameof(KeyUpPostfix)),
        })
        {
          // Only the KeyCode overload is patched; if it is missing, the throw lands in the catch
          // and is recorded as _patchProblem.
          MethodInfo original = AccessTools.Method(type, method, new[] { typeof(KeyCode) });
          if (original == null) throw new MissingMethodException(type.Name, method);
          harmony.Patch(original, postfix: new HarmonyMethod(typeof(InputTools), postfix));
        }
        _patched = true;
        ValAgentBridgePlugin.ModLogger.LogInfo($"input/press_key: patched {type.Name} for simulated mod hotkeys");
      }
      catch (Exception ex)
      {
        _patchProblem = "Mod hotkeys not reached: " + ex.Message;
        ValAgentBridgePlugin.ModLogger.LogWarning(_patchProblem);
      }
    }

    private static void KeyPostfix(KeyCode key, ref bool __result)
    {
      // Postfixes only turn false into true, never hide a real press. GetKey holds from the down
      // frame up to, but not including, the up frame.
      if (!__result && Keys.Count > 0 && Keys.TryGetValue(key, out Simulated s) &&
          Time.frameCount >= s.down && Time.frameCount < s.up)
        __result = true;
    }
    private static void KeyDownPostfix(KeyCode key, ref bool __result)
    {
      // GetKeyDown is true only on the exact down frame.
      if (!__result && Keys.Count > 0 && Keys.TryGetValue(key, out Simulated s) && Time.frameCount == s.down)
        __result = true;
    }
    private static void KeyUpPostfix(KeyCode key, ref bool __result)
    {
      // GetKeyUp is true only on the exact up frame.
      if (!__result && Keys.Count > 0 && Keys.TryGetValue(key, out Simulated s) && Time.frameCount == s.up)
        __result = true;
    }

    // ---- map via reflection ----

    private static readonly FieldInfo MapZoomField = AccessTools.Field(typeof(Minimap), "m_largeZoom");
    /// <summary>
    /// Each field is looked up once; a missing field leaves its accessor null, and MapState then
    /// returns null.
    /// </summary>
    private static readonly FieldInfo MapOffsetField = AccessTools.Field(typeof(Minimap), "m_mapOffset");
    private static readonly AccessTools.FieldRef<Minimap, float> MapZoom =
        MapZoomField == null ? null : AccessTools.FieldRefAccess<Minimap, float>(MapZoomField);
    private static readonly AccessTools.FieldRef<Minimap, Vector3> MapOffset =
        MapOffsetField == null ? null : AccessTools.FieldRefAccess<Minimap, Vector3>(MapOffsetField);
  }
}
