using HarmonyLib;
using UnityEngine;

namespace ValAgentBridge
{
    // Orientation in degrees, heading 0 being north (+z) and increasing to the
    // east (+x), matching what an agent will ask for and what it will be told.
    public static class PlayerLook
    {
        // The yaw and pitch the player's camera is currently driven by. Setting a
        // look direction alone isn't enough: the player re-aims from these two on
        // the next frame, which puts the character back where it was.
        private static readonly AccessTools.FieldRef<Character, Quaternion> LookYaw =
            AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");
        private static readonly AccessTools.FieldRef<Player, float> LookPitch =
            AccessTools.FieldRefAccess<Player, float>("m_lookPitch");

        public static void Set(Player player, float heading, float tilt)
        {
            // Tilt is kept within 80 degrees up or down.
            tilt = Mathf.Clamp(tilt, -80f, 80f);
            LookYaw(player) = Quaternion.Euler(0f, heading, 0f);
            // Positive tilt looks up, and the stored pitch has the opposite sign, as the -tilt in
            // the Euler rotation below does.
            LookPitch(player) = -tilt;
            player.SetLookDir(Quaternion.Euler(-tilt, heading, 0f) * Vector3.forward, 0f);
            player.FaceLookDirection();
        }

        // Along a direction, flat — aiming is in the plane and the tilt goes
        // level. A direction of almost nothing leaves it alone.
        public static bool Face(Player player, Vector3 direction)
        {
            direction.y = 0f;
            // Below 0.01 the heading can't be trusted, so it returns false and nothing turns.
            if (direction.magnitude < 0.01f)
                return false;
            // Atan2(x, z) gives 0 for north. East (1, 0, 0) gives 90 and south (0, 0, -1) gives
            // 180.
            Set(player, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 0f);
            return true;
        }
    }
}
