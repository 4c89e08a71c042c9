/*
 * Handles, on the server, a tongue shot that reels in a tulip snake clinging to a player.
 * TryConsume checks each shot sequence once, then looks up the victim and the snake and tests
 * eligibility and hit geometry. If those pass, it kills the snake through its own kill path and
 * starts a coroutine that despawns it once it has let go. The static helpers locate and count
 * attached snakes and feed those facts into RaptorTulipSnakeRules. Two hash sets are shared across
 * calls: the shot sequences already seen and the snakes already consumed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalRaptor
{
    internal sealed class RaptorTulipSnakeConsumption
    {
        private readonly RaptorAI _ai;
        /// <summary>
        /// A sequence is added only after the server, contact and phase checks pass, so any later
        /// snapshot with that sequence is ignored, including after a rejection.
        /// </summary>
        private readonly HashSet<ulong> _handledSequences = new HashSet<ulong>();
        /// <summary>
        /// Snake ids that have been killed, so a second shot at the same snake is rejected; an id
        /// is removed again only if the kill throws.
        /// </summary>
        private readonly HashSet<ulong> _handledSnakes = new HashSet<ulong>();

        internal RaptorTulipSnakeConsumption(RaptorAI ai)
        {
            _ai = ai;
        }

        /// <summary>
        /// True only when the snake is alive, spawned and clinging to this exact victim, and the
        /// victim is a living controlled player.
        /// </summary>
        internal static bool IsAttached(FlowerSnakeEnemy snake, PlayerControllerB victim)
        {
            return snake != null && victim != null && !snake.isEnemyDead && victim.isPlayerControlled &&
                !victim.isPlayerDead && snake.clingingToPlayer == victim &&
                snake.NetworkObject != null && snake.NetworkObject.IsSpawned;
        }

        /// <summary>
        /// ulong.MaxValue means no preferred id; otherwise only the snake with that id can be
        /// chosen.
        /// </summary>
        internal static FlowerSnakeEnemy FindAttached(PlayerControllerB victim, ulong preferredId = ulong.MaxValue)
        {
            if (victim == null) return null;
            FlowerSnakeEnemy selected = null;
            FlowerSnakeEnemy[] snakes = UnityEngine.Object.FindObjectsOfType<FlowerSnakeEnemy>();
            for (int i = 0; i < snakes.Length; i++)
            {
                FlowerSnakeEnemy snake = snakes[i];
                if (IsAttached(snake, victim) &&
                    (preferredId == ulong.MaxValue || snake.NetworkObjectId == preferredId))
                {
                    // Snakes outside the flight-controller position win over one in it, and a tie
                    // goes to the lower id; for example, id 7 at position 4 loses to id 9 at
                    // position 2, and between ids 9 and 5 at non-controller positions, 5 wins.
                    if (selected == null ||
                        (RaptorTulipSnakeRules.IsNonController(snake.clingPosition) &&
                            !RaptorTulipSnakeRules.IsNonController(selected.clingPosition)) ||
                        (RaptorTulipSnakeRules.IsNonController(snake.clingPosition) ==
                            RaptorTulipSnakeRules.IsNonController(selected.clingPosition) &&
                            snake.NetworkObjectId < selected.NetworkObjectId))
                    {
                        selected = snake;
                    }
                }
            }
            return selected;
        }

        /// <summary>
        /// Returns null for the ulong.MaxValue sentinel, a missing manager or an unspawned object;
        /// the component is searched on the object first, then its children.
        /// </summary>
        internal static FlowerSnakeEnemy Resolve(RaptorAI ai, ulong snakeId)
        {
            NetworkObject networkObject;
            if (snakeId == ulong.MaxValue || ai == null || ai.NetworkManager == null ||
                ai.NetworkManager.SpawnManager == null ||
                !ai.NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(snakeId, out networkObject) ||
                networkObject == null || !networkObject.IsSpawned)
            {
                return null;
            }
            return networkObject.GetComponent<FlowerSnakeEnemy>() ?? networkObject.GetComponentInChildren<FlowerSnakeEnemy>();
        }

        /// <summary>
        /// The selected snake is excluded, so the result counts only the other live, spawned snakes
        /// on the same victim.
        /// </summary>
        private static int CountOtherAttached(FlowerSnakeEnemy selected, PlayerControllerB victim)
        {
            int count = 0;
            FlowerSnakeEnemy[] snakes = UnityEngine.Object.FindObjectsOfType<FlowerSnakeEnemy>();
            for (int i = 0; i < snakes.Length; i++)
            {
                FlowerSnakeEnemy snake = snakes[i];
                if (snake != selected && IsAttached(snake, victim)) count++;
            }
            return count;
        }

        internal static bool CanConsumeSafely(FlowerSnakeEnemy snake)
        {
            return snake != null && snake.clingingToPlayer != null &&
                RaptorTulipSnakeRules.SafeToConsume(snake.clingPosition,
                    CountOtherAttached(snake, snake.clingingToPlayer));
        }

        internal void TryConsume(TongueSnapshot shot)
        {
            // These conditions short-circuit before the Add, so a client call, a different contact
            // or a non-reeling phase does not use up the sequence.
            if (!_ai.IsServer || shot.Contact != TongueContact.TulipSnake ||
                shot.Phase != TonguePhase.Reeling || !_handledSequences.Add(shot.Sequence)) return;
            // Refuses sentinel ids, a snake already consumed, or a Raptor that is dead, raging,
            // jetpack flying or stunned.
            if (shot.EnemyId == ulong.MaxValue || shot.PlayerId == ulong.MaxValue ||
                _handledSnakes.Contains(shot.EnemyId) || _ai.isEnemyDead || _ai.IsRaging ||
                _ai.IsJetpackFlying || _ai.stunNormalizedTimer > 0f || _ai.stunnedIndefinitely > 0)
            { Reject(shot, "invalid shot or Raptor state"); return; }
            StartOfRound round = StartOfRound.Instance;
            if (round == null) { Reject(shot, "no active round"); return; }
            PlayerControllerB victim = null;
            // Finds the victim by matching the shot's player id against each player's client id.
            for (int playerIndex = 0; playerIndex < round.allPlayerScripts.Length; playerIndex++)
            {
                PlayerControllerB candidate = round.allPlayerScripts[playerIndex];
                if (candidate != null && candidate.playerClientId == shot.PlayerId) { victim = candidate; break; }
            }
            FlowerSnakeEnemy snake = Resolve(_ai, shot.EnemyId);
            bool hasVictim = victim != null;
            // The victim must be a valid target in the Raptor's current area and have an enabled
            // collider.
            bool sameArea = hasVictim && _ai.IsValidTargetInCurrentArea(victim) &&
                victim.playerCollider != null && victim.playerCollider.enabled;
            int otherAttached = snake != null && victim != null ? CountOtherAttached(snake, victim) : 0;
            // The explicit null checks after Eligible let the code below use victim and snake
            // without further checks.
            if (!RaptorTulipSnakeRules.Eligible(
                    snake != null && !snake.isEnemyDead,
                    snake != null && victim != null && snake.clingingToPlayer == victim,
                    victim != null && victim.isPlayerControlled && !victim.isPlayerDead,
                    snake != null && snake.NetworkObject != null && snake.NetworkObject.IsSpawned,
                    sameArea, _handledSnakes.Contains(shot.EnemyId),
                    snake != null ? snake.clingPosition : 0, otherAttached) ||
                victim == null || snake == null)
            {
                Reject(shot, "snake detached or invalid; position=" + (snake == null ? null : (int?)snake.clingPosition) + ", otherAttached=" + otherAttached);
                return;
            }
            // Projects the snake onto the shot line, with Direction treated as a unit vector. For
            // example, with the origin at zero, direction (0,0,1), the snake at (0.3,0,4) and a
            // shot distance of 4.2, this gives axial 4, lateral 0.3 and hitError 0.2.
            Vector3 origin = shot.Origin;
            Vector3 toSnake = snake.transform.position - origin;
            float axial = Vector3.Dot(toSnake, shot.Direction);
            float lateral = (toSnake - (shot.Direction * axial)).magnitude;
            float hitError = Mathf.Abs(axial - shot.Distance);
            bool cover = HasSolidCover(origin, snake.transform.position, snake, victim);
            // The first argument is how far the Raptor has moved from the shot origin.
            if (!RaptorTulipSnakeRules.Plausible(Vector3.Distance(origin, _ai.transform.position),
                    axial, lateral, hitError, RaptorTuning.TongueMaxTravel, cover))
            {
                Reject(shot, string.Format("invalid geometry axial={0:F2}, lateral={1:F2}, ", axial, lateral) +
                    string.Format("error={0:F2}, blocked={1}", hitError, cover)); return;
            }
            // Marked before the kill and rolled back in the catch, so a failed kill leaves the
            // snake available to a later shot.
            _handledSnakes.Add(shot.EnemyId);
            try
            {
                // Kept only for the log line.
                int slotBefore = snake.clingPosition;
                snake.KillEnemyClientRpc(false);
                // Calls KillEnemy directly when the RPC has not already marked the snake dead
                // here.
                if (!snake.isEnemyDead) snake.KillEnemy(false);
                RaptorPlugin.Log.LogInfo("[TulipSnake] NATIVE KILL Raptor=" + _ai.NetworkObjectId + ' ' +
                    "shot=" + shot.Sequence + " snake=" + shot.EnemyId + " victim=" + shot.PlayerId + ' ' +
                    "slot=" + slotBefore + " otherAttachedBefore=" + otherAttached +
                    " dead=" + snake.isEnemyDead + "; no captive, held-item, fullness or Hunt changes");
                // The despawn is deferred so the snake's own detach can finish first.
                _ai.StartCoroutine(DespawnAfterNativeDetach(snake, shot.EnemyId, shot.PlayerId));
            }
            catch (Exception exception)
            {
                _handledSnakes.Remove(shot.EnemyId);
                RaptorPlugin.Log.LogWarning("[TulipSnake] native kill failed snake=" + shot.EnemyId + ": " + RaptorPrivacy.Error(exception));
            }
        }

        /// <summary>
        /// Sweeps a sphere of radius 0.25 from the origin to the target. It ignores colliders
        /// belonging to the Raptor, snake or victim, any item and any enemy. Only a hit more than
        /// 0.35 short of the target counts as cover: at distance 5, a hit at 4.7 is ignored and one
        /// at 4.6 is cover. Points under 0.01 apart never have cover.
        /// </summary>
        private bool HasSolidCover(Vector3 origin, Vector3 target, FlowerSnakeEnemy snake, PlayerControllerB victim)
        {
            Vector3 delta = target - origin;
            float distance = delta.magnitude;
            if (distance < 0.01f) return false;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            RaycastHit[] hits = Physics.SphereCastAll(origin, 0.25f, delta / distance, distance, mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                if (collider == null || !collider.enabled || collider.transform.IsChildOf(_ai.transform) ||
                    collider.transform.IsChildOf(snake.transform) || collider.transform.IsChildOf(victim.transform) ||
                    collider.GetComponentInParent<GrabbableObject>() != null ||
                    collider.GetComponentInParent<EnemyAI>() != null) continue;
                if (hits[i].distance < distance - 0.35f) return true;
            }
            return false;
        }

        /// <summary>
        /// Waits 0.65 s, then polls every 0.2 s up to six times while the snake still clings, about
        /// 1.85 s at most. The server and spawn checks are repeated after the waits.
        /// </summary>
        private IEnumerator DespawnAfterNativeDetach(FlowerSnakeEnemy snake, ulong id, ulong victimId)
        {
            yield return new WaitForSeconds(0.65f);
            if (!_ai.IsServer || snake == null || snake.NetworkObject == null || !snake.NetworkObject.IsSpawned) yield break;
            for (int i = 0; i < 6 && snake != null && snake.clingingToPlayer != null; i++) yield return new WaitForSeconds(0.2f);
            if (!_ai.IsServer || snake == null || snake.NetworkObject == null || !snake.NetworkObject.IsSpawned) yield break;
            // A snake that is still alive or still clinging is left spawned instead of despawned.
            if (!snake.isEnemyDead || snake.clingingToPlayer != null)
            {
                RaptorPlugin.Log.LogWarning("[TulipSnake] native detach unconfirmed snake=" + id + "; " +
                    "leaving NetworkObject in place to protect native flight/weight cleanup"); yield break;
            }
            try
            {
                snake.NetworkObject.Despawn(true);
                RaptorPlugin.Log.LogInfo("[TulipSnake] CONSUMED snake=" + id + " victim=" + victimId + ", " +
                    "native detach confirmed; permanently despawned only this snake");
            }
            catch (Exception exception)
            {
                RaptorPlugin.Log.LogWarning("[TulipSnake] despawn failure snake=" + id + ": " + RaptorPrivacy.Error(exception));
            }
        }

        /// <summary>
        /// Only logs; the shot sequence is still marked handled.
        /// </summary>
        private void Reject(TongueSnapshot shot, string why)
        {
            RaptorPlugin.Log.LogWarning("[TulipSnake] reject Raptor=" + _ai.NetworkObjectId + ' ' +
                "shot=" + shot.Sequence + " snake=" + shot.EnemyId + ": " + why + "; victim unharmed");
        }
    }
}
