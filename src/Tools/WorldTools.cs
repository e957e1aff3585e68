using System;
using Lib.GAB.Tools;

namespace ValAgentBridge.Tools
{
    /// <summary>Where the game is, for an agent that waits on it: menu, loading or in a world.</summary>
    public class WorldTools
    {
        [Tool("world/status", Description =
            "Where the game is: phase main_menu, loading (a world is loading, the player is not spawned yet or is " +
            "teleporting, or the game does not answer) or in_world; the open menu, whether the game is paused, " +
            "world/keep_clear's state and whether it was chosen, and the main thread's frame time.")]
        public object Status()
        {
            try
            {
                return MainThreadDispatcher.Run<object>(() =>
                {
                    Player player = Player.m_localPlayer;
                    // No network object means no world: the main menu. A world without a local
                    // player, or one whose player is still being moved, is still loading.
                    string phase = ZNet.instance == null ? "main_menu"
                        : player == null || player.IsTeleporting() ? "loading" : "in_world";
                    return new
                    {
                        success = true,
                        phase,
                        menu = OwnerControl.OpenMenu(),
                        paused = Game.IsPaused(),
                        keepClear = ControlTools.KeepClearState(),
                        keepClearChosen = ControlTools.KeepClearChosen,
                        frameMs = Math.Round(MainThreadDispatcher.FrameMs, 1),
                        frameAgeMs = MainThreadDispatcher.FrameAgeMs
                    };
                }, 5000);
            }
            catch (TimeoutException)
            {
                // A main thread that does not answer is a loading screen as far as a caller can tell.
                return new { success = true, phase = "loading", note = "The game's main thread did not answer in time.", frameAgeMs = MainThreadDispatcher.FrameAgeMs };
            }
            catch (Exception e)
            {
                var x = e.GetBaseException();
                return new { success = false, error = x.GetType().Name + ": " + x.Message };
            }
        }
    }
}
