using System;
using System.Threading.Tasks;
using UnityEngine;

namespace ValAgentBridge
{
    // Holds the bridge's walking until it's done, the way a move command has to.
    //
    // The walk is a normalized direction passed to the character's SetMoveDir,
    // re-asserted every physics frame, and the command answers only once the
    // time runs out or the player is gone.
    //
    // It's a MonoBehaviour on a GameObject of its own, created lazily on the
    // first walk.
    public class MovementManager : MonoBehaviour
    {
        private static MovementManager _instance;
        private bool _isMoving;
        private TaskCompletionSource<object> _tcs;
        private float _startTime;
        private float _duration;
        private Vector3 _moveDir;
        private bool _run;

        public static MovementManager Instance
        {
            get
            {
                // Unity's == also reports a destroyed object as null, so a lost manager is rebuilt
                // here.
                if (_instance == null)
                {
                    var go = new GameObject("ValAgentBridge_MovementManager");
                    _instance = go.AddComponent<MovementManager>();
                    // Kept across scene loads so a walk isn't cut off by a scene change.
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        public Task<object> StartMoving(Vector3 direction, bool run, float duration)
        {
            // A second walk replaces the one before it, whose caller gets its answer now.
            StopMoving("Replaced by a new move.");
            // A zero direction stays zero, so the character stands still until the time runs out.
            _moveDir = direction.normalized;
            _run = run;
            _duration = duration;
            // Time.time is scaled game time, so a duration of 3 means three seconds of game time.
            _startTime = Time.time;
            _isMoving = true;
            _tcs = new TaskCompletionSource<object>();
            return _tcs.Task;
        }

        /// <summary>Halts a running walk; with a reason, its caller is answered success=false and the reason.</summary>
        public void StopMoving(string why = null)
        {
            if (!_isMoving)
                return;
            _isMoving = false;
            var player = Player.m_localPlayer;
            if (player != null)
            {
                player.SetMoveDir(Vector3.zero);
                player.SetRun(false);
            }
            if (why != null)
                _tcs?.TrySetResult(new { success = false, message = why });
        }

        /// <summary>
        /// An exception still completes the task, so the waiting command always gets an answer.
        /// </summary>
        private void FixedUpdate()
        {
            if (!_isMoving || _tcs == null)
                return;

            try
            {
                Step();
            }
            catch (Exception ex)
            {
                StopMoving();
                _tcs?.TrySetResult(new
                {
                    success = false,
                    message = "Moving failed: " + ex.GetBaseException().Message,
                });
            }
        }

        private void Step()
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                Finish("Player lost");
                return;
            }

            // A duration of zero or less finishes on the first physics step.
            if (Time.time - _startTime >= _duration)
            {
                Finish("Completed");
                return;
            }

            player.SetMoveDir(_moveDir);
            // Face the way it walks.
            player.SetLookDir(_moveDir, 0f);
            player.SetRun(_run);
        }

        private void Finish(string message)
        {
            var player = Player.m_localPlayer;
            // The position is read before StopMoving clears the walk.
            var p = player != null ? player.transform.position : Vector3.zero;
            StopMoving();
            _tcs?.TrySetResult(new
            {
                success = true,
                message,
                position = new { x = p.x, y = p.y, z = p.z },
            });
        }
    }
}
