using System;
using System.Threading.Tasks;
using UnityEngine;

namespace ValAgentBridge
{
    // Walks the local player to a point in a straight line, facing it, the way a move command
    // does: the direction is re-asserted every physics frame, and the command answers once the
    // player arrives, gets stuck, runs out of time or is gone.
    //
    // It's a MonoBehaviour on a GameObject of its own, created lazily like MovementManager.
    public class NavigationManager : MonoBehaviour
    {
        // Close enough to count as there, measured on the ground plane.
        private const float ArriveDistance = 1.5f;
        // Less than this much progress in StuckSeconds of game time counts as stuck.
        private const float StuckDistance = 0.5f;
        private const float StuckSeconds = 3f;

        private static NavigationManager _instance;
        private TaskCompletionSource<object> _tcs;
        private Vector3 _target;
        private bool _run;
        private float _deadline;
        private Vector3 _checkPosition;
        private float _checkTime;

        public static NavigationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("ValAgentBridge_NavigationManager");
                    _instance = go.AddComponent<NavigationManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>Starts a walk on the main thread; a walk or move already running is replaced.</summary>
        public Task<object> WalkTo(Vector3 target, bool run, float timeout)
        {
            Stop("Replaced by a new walk.");
            MovementManager.Instance.StopMoving("Replaced by player/navigate_to_position.");
            var player = Player.m_localPlayer;
            _target = target;
            _run = run;
            // Time.time is game time, so the timeout stretches with a slower game.
            _deadline = Time.time + timeout;
            _checkPosition = player != null ? player.transform.position : Vector3.zero;
            _checkTime = Time.time;
            _tcs = new TaskCompletionSource<object>();
            return _tcs.Task;
        }

        /// <summary>Ends a running walk with success=false and the reason; does nothing when none runs.</summary>
        public void Stop(string why)
        {
            if (_tcs != null)
                Finish(false, why);
        }

        private void FixedUpdate()
        {
            if (_tcs == null)
                return;
            try
            {
                Step();
            }
            catch (Exception ex)
            {
                Finish(false, "Walking failed: " + ex.GetBaseException().Message);
            }
        }

        private void Step()
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                Finish(false, "Player lost");
                return;
            }
            var position = player.transform.position;
            var toTarget = _target - position;
            toTarget.y = 0f;
            if (toTarget.magnitude <= ArriveDistance)
            {
                Finish(true, "Arrived");
                return;
            }
            if (Time.time >= _deadline)
            {
                Finish(false, "Out of time");
                return;
            }
            // Progress is checked once per window: hardly any movement over a whole window is stuck.
            if (Time.time - _checkTime >= StuckSeconds)
            {
                if (Vector3.Distance(position, _checkPosition) < StuckDistance)
                {
                    Finish(false, $"Stuck: moved less than {StuckDistance} m in {StuckSeconds} s (something in the way?)");
                    return;
                }
                _checkPosition = position;
                _checkTime = Time.time;
            }
            PlayerLook.Face(player, toTarget);
            player.SetMoveDir(toTarget.normalized);
            player.SetRun(_run);
        }

        private void Finish(bool success, string message)
        {
            var tcs = _tcs;
            _tcs = null;
            var player = Player.m_localPlayer;
            var p = player != null ? player.transform.position : Vector3.zero;
            if (player != null)
            {
                player.SetMoveDir(Vector3.zero);
                player.SetRun(false);
            }
            var left = _target - p;
            left.y = 0f;
            tcs?.TrySetResult(new
            {
                success,
                message,
                position = new { x = Math.Round(p.x, 1), y = Math.Round(p.y, 1), z = Math.Round(p.z, 1) },
                remaining = Math.Round(left.magnitude, 1),
            });
        }
    }
}
