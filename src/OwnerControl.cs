using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ValAgentBridge
{
    // Someone behind the keyboard, and whether acting on their behalf would take the
    // character away from them.
    //
    // They may share a machine (most common), so a player who steps away must still be
    // able to take the keyboard and mouse back. So anything driven through here runs only
    // while the owner isn't playing, and stands down whenever they are:
    //
    //   - Watch() notices any player input locally — keyboard, mouse, or controller
    //   - Busy() looks at the owner's state: a menu open, seated, on a ship
    //   - A tool called while the owner may be playing refuses the call and asks about it rather than doing it
    public static class OwnerControl
    {
        // When the owner last touched the keyboard, mouse or controller, and which.
        //
        // Mouse movement only counts above a small threshold (two pixels, 4 squared),
        // and controller sticks only past a small dead zone, so drift isn't taken for
        // the owner.
        private static float _lastOwnerInput = -1000f;
        /// <summary>
        /// Only the first kind detected in a frame is kept: keyboard, then mouse, then gamepad.
        /// </summary>
        private static string _lastOwnerInputKind = "";

        // Input up to this frame is the bridge's own, not the owner's.
        public static int SimulatingUntilFrame = -1;

        /// <summary>
        /// Any owner input within this many seconds keeps acting tools refused.
        /// </summary>
        public const float RecentInputSeconds = 5f;

        public static void Watch()
        {
            // Background input, or the game being driven while its input is
            // simulated, isn't the owner sitting down.
            if (!Application.isFocused || Time.frameCount <= SimulatingUntilFrame)
                return;

            string kind = null;

            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.anyKey.isPressed)
                kind = "keyboard";

            var mouse = Mouse.current;
            if (kind == null && mouse != null)
            {
                if (mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed)
                    kind = "mouse button";
                else if (mouse.scroll.ReadValue().sqrMagnitude > 0f)
                    kind = "mouse wheel";
                else if (mouse.delta.ReadValue().sqrMagnitude > 4f)
                    kind = "mouse";
            }

            var gamepad = Gamepad.current;
            if (kind == null && gamepad != null)
            {
                // 0.04 is 0.2 squared, so a stick must move past a fifth of full travel.
                if (gamepad.leftStick.ReadValue().sqrMagnitude > 0.04f
                    || gamepad.rightStick.ReadValue().sqrMagnitude > 0.04f)
                {
                    kind = "gamepad";
                }
                else
                {
                    foreach (var control in gamepad.allControls)
                        if (control is ButtonControl b && b.isPressed) { kind = "gamepad"; break; }
                }
            }

            if (kind == null)
                return;

            // Unscaled time, so a paused or slowed game doesn't stretch the five-second window.
            _lastOwnerInput = Time.unscaledTime;
            _lastOwnerInputKind = kind;
        }

        /// <summary>
        /// Before any input, the starting value of -1000 makes this at least 1000, which counts as
        /// idle.
        /// </summary>
        public static float SecondsSinceInput => Time.unscaledTime - _lastOwnerInput;

        // What the owner is doing when an acting tool would take the character
        // away from them, or null when they're free or force is set.
        public static string Busy(Player player, bool force)
        {
            // Force skips every check. With no player, there is no character to take away.
            if (force || player == null)
                return null;

            // The first reason that applies is the one reported.
            if (player.GetControlledShip() != null)
                return "steering a ship";
            var ship = player.GetStandingOnShip();
            // Abs because a ship going backwards has negative speed. Below 0.5 m/s, standing on it
            // is allowed.
            if (ship != null && Mathf.Abs(ship.GetSpeed()) > 0.5f)
                return $"on a moving ship ({Mathf.Abs(ship.GetSpeed()):F1} m/s)";

            // Seated, lying in a bed, or holding on to a cart.
            if (player.IsAttached())
                return "sitting or attached to something (chair, bed, cart)";

            var menu = OpenMenu();
            if (menu != null)
                return "in a menu (" + menu + ")";

            // Recent input means the owner is at the controls.
            float idle = SecondsSinceInput;
            // Last keyboard input 3.2 s ago gives "using the keyboard (last input 3.2 s ago)".
            // From 5.0 s on, the owner counts as free.
            if (idle < RecentInputSeconds)
                return $"using the {_lastOwnerInputKind} (last input {idle:F1} s ago)";

            return null;
        }

        // Which of the game's windows is open, or null when none is.
        public static string OpenMenu()
        {
            // Chat counts only while it has focus. Merely showing it isn't a menu.
            if (Chat.instance != null && Chat.instance.HasFocus())
                return "chat";
            if (global::Console.IsVisible())
                return "console";
            if (TextInput.IsVisible())
                return "text input";
            if (StoreGui.IsVisible())
                return "trader";
            if (InventoryGui.IsVisible())
                return "inventory or crafting";
            if (Menu.IsVisible())
                return "game menu";
            if (TextViewer.instance != null && TextViewer.instance.IsVisible())
                return "text viewer";
            if (Minimap.IsOpen())
                return "map";
            return null;
        }

        // The answer a tool gives instead of doing something to a busy character,
        // or null when it may go ahead. The message tells the agent how to go on.
        public static object Refusal(Player player, bool force, string what)
        {
            var busy = Busy(player, force);
            if (busy == null)
                return null;
            return new
            {
                success = false,
                ownerInControl = busy,
                error = "Not done: the owner is " + busy + ". " + what +
                        " would take the character away from them. Ask the owner, then pass force=true to do it anyway.",
            };
        }
    }
}
