/*
 * Exposes three agent tools that read or change how fast the game runs and whether it is paused.
 * Each tool hands its work to MainThreadDispatcher.RunTool and returns what that call returns. The
 * two tools that change state refuse with an error when there is no local player.
 */
using Lib.GAB.Tools;

namespace ValAgentBridge.Tools
{
    /// <summary>How fast the game runs, for when you are waiting on it.</summary>
    public class TimeTools
    {
        [Tool("time/status", Description = "Game speed and pause state.")]
        public object Status()
        {
            return MainThreadDispatcher.RunTool(() => new
            {
                success = true,
                timeScale = UnityEngine.Time.timeScale,
                paused = Game.IsPaused(),
                inWorld = Player.m_localPlayer != null
            });
        }

        [Tool("time/set_speed", Description = "Run the game faster or slower (1 = normal, 0.5 = half, up to 10). Single player only. Physics gets less accurate at high speeds.")]
        public object SetSpeed(
            [ToolParameter(Description = "Speed multiplier, 0.1 to 10")] float speed = 1f)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                if (Player.m_localPlayer == null) return new { success = false, error = "Not in a world." };
                // Out-of-range requests are clamped rather than refused, and the reply reports the
                // clamped value. For example, 25 becomes 10, and 0 or a negative value becomes
                // 0.1.
                float clamped = UnityEngine.Mathf.Clamp(speed, 0.1f, 10f);
                Game.FadeTimeScale(clamped, 0f);
                return new { success = true, speed = clamped };
            });
        }

        [Tool("time/pause", Description = "Pause or unpause the game (single player only).")]
        public object Pause(
            [ToolParameter(Description = "true = pause, false = unpause")] bool paused = true)
        {
            return MainThreadDispatcher.RunTool(() =>
            {
                if (Player.m_localPlayer == null) return new { success = false, error = "Not in a world." };
                if (paused) Game.Pause();
                else Game.Unpause();
                // The reply reads IsPaused back after the call instead of echoing the request, so
                // the agent sees the state the game actually ended up in.
                return new { success = true, paused = Game.IsPaused() };
            });
        }
    }
}
