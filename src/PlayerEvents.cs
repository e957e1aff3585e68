using System;
using HarmonyLib;
using Lib.GAB.Events;
using UnityEngine;

namespace ValAgentBridge
{
    // Player-side events for the agent: health changes (large drops = damage) and
    // death. Health is sampled rather than hooked everywhere damage is taken —
    // sampling catches every source; death is a Harmony patch.
    public static class PlayerEvents
    {
        /// <summary>
        /// -1 means there is no baseline yet. The next sample only records health.
        /// </summary>
        private static float _lastHealth = -1f;
        private static float _nextSample;
        private static IEventManager _events;

        public static void Install(Harmony harmony, IEventManager events)
        {
            _events = events;
            var onDeath = AccessTools.Method(typeof(Player), "OnDeath");
            if (onDeath != null)
            {
                harmony.Patch(onDeath,
                    postfix: new HarmonyMethod(typeof(PlayerEvents), nameof(OnDeathPostfix)));
            }
            else
            {
                ValAgentBridgePlugin.ModLogger.LogWarning("Player.OnDeath not found; player/death events won't be sent.");
            }
        }

        // Ticked from the game's Update on the main thread.
        public static void Tick()
        {
            if (Time.unscaledTime < _nextSample)
                return;
            // Samples at most every half second of real time, whatever the frame rate.
            _nextSample = Time.unscaledTime + 0.5f;

            var player = Player.m_localPlayer;
            if (player == null)
            {
                // With no player, the baseline is dropped, so the next player isn't compared
                // against the old health.
                _lastHealth = -1f;
                return;
            }

            var health = player.GetHealth();
            if (_lastHealth < 0f)
            {
                _lastHealth = health;
                return;
            }

            var delta = health - _lastHealth;
            // The baseline isn't moved on a small change, so slow changes add up. At 0.4 per
            // sample, the third sample sees 1.2 and reports it.
            if (Mathf.Abs(delta) < 1f) // ignore regen noise
                return;

            _lastHealth = health;
            Send("player/health_changed", new
            {
                health = (float)Math.Round(health, 1),
                maxHealth = (float)Math.Round(player.GetMaxHealth(), 1),
                change = (float)Math.Round(delta, 1),
            });
        }

        private static void OnDeathPostfix(Player __instance)
        {
            // Only the local player's death is reported.
            if (__instance != Player.m_localPlayer)
                return;
            var pos = __instance.transform.position;
            Send("player/death", new
            {
                position = new { x = (float)Math.Round(pos.x, 1), y = (float)Math.Round(pos.y, 1), z = (float)Math.Round(pos.z, 1) },
                biome = __instance.GetCurrentBiome().ToString(),
            });
            // Dropped so the health after respawn isn't reported as a large heal.
            _lastHealth = -1f;
        }

        private static void Send(string channel, object payload)
        {
            // Also keep it for the session, whether or not anyone has an agent
            // connected.
            Recorder.AddEvent(channel, payload);

            // Sending is best effort; a failure never reaches the game.
            try
            {
                // Reading t.Exception marks a faulted send as observed, so it isn't raised as an
                // unobserved task exception.
                _events?.EmitEventAsync(channel, payload)?.ContinueWith(t => { var _ = t.Exception; });
            }
            catch (Exception)
            {
            }
        }
    }
}
