/*
 * Tracks which networked items have been swallowed, keeping most originals alive but concealed,
 * and mirrors that stomach roster across peers over a per-instance named message channel. On the
 * owner, TryStoreOnGulp either stores an item in _stored or sends it down a consume path; consume
 * paths ask the server to despawn the original once nothing holds it, and Zed Dogs are instead
 * converted on the server into a Black Plush replacement. Tick retries pending despawns,
 * conversions and reveals, prunes stale entries and has the server resend the roster every eight
 * seconds. LateUpdate re-applies concealment every frame. Initialize must run first, since most
 * entry points check _ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace LethalRaptor
{
    /// <summary>
    /// Replicated stomach contents. An owner-authored NamedMessage keeps the
    /// stomach roster variable and bounded.
    /// </summary>
    public sealed class RaptorItemEating : MonoBehaviour
    {
        /// <summary>
        /// Initialize reads its NetworkManager and NetworkObjectId, so this must be assigned before
        /// Initialize runs. Its owner, death and rage flags gate every store path below.
        /// </summary>
        public RaptorAI AI;
        /// <summary>
        /// These byte values are the wire format.
        /// </summary>
        const byte WireVersion = 1, SyncOp = 1, StoreOp = 2, ReleaseOp = 3,
            ConsumePicklesOp = 4, ConsumeJetpackOp = 5, ConsumeCandyOp = 6,
            ConsumeChemicalJugOp = 7, ConsumeMaskOp = 8, ConsumeHumanPartOp = 9,
            ConsumeTzpOp = 10, ConsumeWeedKillerOp = 11, ConsumePillOp = 12,
            ConvertZedDogOp = 13, BlackPlushConvertedOp = 14, BlackPlushRejectedOp = 15;
        /// <summary>
        /// This also caps Receive's length check at 3 + 64 * 8 = 515 bytes, the size of a full
        /// SyncOp. Pending Zed conversions on the owner count against the same cap.
        /// </summary>
        const int MaxStoredItems = 64; // uint8 roster bound
        /// <summary>
        /// This is how long the server keeps retrying a despawn or Zed conversion, measured from
        /// the first time it found the item still held or unavailable. Tick drives the retries and
        /// gives up once the window has passed.
        /// </summary>
        const float NativeDropGraceSeconds = 10f;
        /// <summary>
        /// This is the stomach roster of original item network ids. Stored items keep existing and
        /// are only concealed. This set is what SyncOp sends, what the query helpers scan and what
        /// the release methods empty.
        /// </summary>
        readonly HashSet<ulong> _stored = new HashSet<ulong>();
        /// <summary>
        /// Each consumed set holds ids already taken by a consume path. A repeated gulp of the same
        /// id then returns true without running the effect again. Tick prunes most of these sets
        /// once an id no longer resolves.
        /// </summary>
        readonly HashSet<ulong> _consumedPickles = new HashSet<ulong>();
        readonly HashSet<ulong> _consumedJetpacks = new HashSet<ulong>();
        readonly HashSet<ulong> _consumedCandy = new HashSet<ulong>();
        readonly HashSet<ulong> _consumedChemicalJugs = new HashSet<ulong>();
        readonly HashSet<ulong> _consumedMasks = new HashSet<ulong>();
        readonly HashSet<ulong> _consumedHumanParts = new HashSet<ulong>();
        readonly HashSet<ulong> _consumedTzp = new HashSet<ulong>();
        readonly HashSet<ulong> _consumedWeedKillers = new HashSet<ulong>();
        /// <summary>
        /// RestoreRejectedSapsuckerEgg removes an entry from this set when the egg has to be given
        /// back.
        /// </summary>
        readonly HashSet<ulong> _consumedSapsuckerEggs = new HashSet<ulong>();
        readonly HashSet<ulong> _consumedPills = new HashSet<ulong>();
        /// <summary>
        /// Maps the original Zed Dog id to its Black Plush replacement id. ConvertZedOnServer
        /// checks this first so a source is never replaced twice, and Connected replays the mapping
        /// to clients that join later.
        /// </summary>
        readonly Dictionary<ulong, ulong> _convertedZedDogs = new Dictionary<ulong, ulong>();
        /// <summary>
        /// Maps an item id to the time until which a tongue contact still counts as recent, which
        /// is the snapshot time plus 12 s. The server refuses a Zed conversion without an unexpired
        /// entry.
        /// </summary>
        readonly Dictionary<ulong, float> _recentTongueItemContacts =
            new Dictionary<ulong, float>();
        /// <summary>
        /// Server side: maps each Zed Dog id to the deadline of its conversion retry window. Once
        /// Tick sees the deadline pass, it rejects the conversion and notifies the owner.
        /// </summary>
        readonly Dictionary<ulong, float> _pendingServerZed =
            new Dictionary<ulong, float>();
        /// <summary>
        /// Owner side: holds Zed Dog conversions that were requested but not yet confirmed or
        /// rejected. TryStoreOnGulp counts these together with _stored against MaxStoredItems.
        /// </summary>
        readonly Dictionary<ulong, ZedConversionRequest> _pendingOwnerZed =
            new Dictionary<ulong, ZedConversionRequest>();
        /// <summary>
        /// Holds the timing of one request. The owner resends it every 1.5 s until ExpiresAt, which
        /// is 14 s after the gulp. FeederId is kept so the feeder Hunt can start once the server
        /// commits.
        /// </summary>
        sealed class ZedConversionRequest
        {
            internal ulong FeederId;
            internal float ExpiresAt;
            internal float NextRequestAt;
        }
        /// <summary>
        /// Bottle ids whose cure has already run on the server. A later despawn retry of the same
        /// bottle therefore cannot cure a second time.
        /// </summary>
        readonly HashSet<ulong> _weedKillerCuresApplied = new HashSet<ulong>();
        /// <summary>
        /// These are the server-side despawn queues. Each maps an item id to the deadline after
        /// which the server stops waiting for the holder to let go. Tick retries with allowRetry
        /// false until then, so the deadline is never pushed back.
        /// </summary>
        readonly Dictionary<ulong, float> _pendingPickleDespawn =
            new Dictionary<ulong, float>();
        readonly Dictionary<ulong, float> _pendingPillDespawn =
            new Dictionary<ulong, float>();
        readonly Dictionary<ulong, float> _pendingJetpackDespawn =
            new Dictionary<ulong, float>();
        readonly Dictionary<ulong, float> _pendingCandyDespawn =
            new Dictionary<ulong, float>();
        readonly Dictionary<ulong, float> _pendingChemicalDespawn =
            new Dictionary<ulong, float>();
        readonly Dictionary<ulong, float> _pendingMaskDespawn =
            new Dictionary<ulong, float>();
        readonly Dictionary<ulong, float> _pendingHumanPartDespawn =
            new Dictionary<ulong, float>();
        readonly Dictionary<ulong, float> _pendingTzpDespawn =
            new Dictionary<ulong, float>();
        readonly Dictionary<ulong, float> _pendingWeedKillerDespawn =
            new Dictionary<ulong, float>();
        // physical concealment state, keyed by original item id
        readonly Dictionary<ulong, HiddenItem> _hidden =
            new Dictionary<ulong, HiddenItem>();
        /// <summary>
        /// Releases that were asked for before the item resolved on this peer. Tick reveals each
        /// one at its saved position once the item resolves and is not held.
        /// </summary>
        readonly Dictionary<ulong, Vector3> _pendingReleases =
            new Dictionary<ulong, Vector3>();
        /// <summary>
        /// A snapshot of an item's renderer, collider, rigidbody and grabbable state, taken when
        /// the item is concealed, so Reveal can restore what was there. The bool arrays run
        /// parallel to the component arrays of the same length.
        /// </summary>
        sealed class HiddenItem
        {
            internal GrabbableObject Item;
            internal Rigidbody Body;
            internal bool Kinematic, UseGravity, Grabbable;
            internal Renderer[] Renderers = Array.Empty<Renderer>();
            internal bool[] RendererEnabled = Array.Empty<bool>();
            internal Collider[] Colliders = Array.Empty<Collider>();
            internal bool[] ColliderEnabled = Array.Empty<bool>();
        }
        /// <summary>
        /// _channel is built per network object in Initialize. _ready stays false until a
        /// NetworkManager is found and becomes false again in OnDisable.
        /// </summary>
        NetworkManager _network; string _channel = ""; bool _ready;
        /// <summary>
        /// Holds the sequence of the last tongue shot for which the local player's held item was
        /// discarded. ulong.MaxValue means none, so the next snapshot of any shot may discard.
        /// </summary>
        ulong _lastLocalDiscardSequence = ulong.MaxValue;
        /// <summary>
        /// The next time the server resends the roster. Each store, sync or conversion moves it 8 s
        /// ahead.
        /// </summary>
        float _nextRosterSyncAt;
        /// <summary>
        /// At most one feed visual exists at a time. The deadline field ends it even if snapshots
        /// stop arriving, and it is set 1.8 + 5 = 6.8 s after the visual starts.
        /// </summary>
        RaptorItemFeedVisual _feedVisual;
        float _feedVisualDeadline;

        internal bool HasStoredItems => _stored.Count > 0;
        internal int StoredCount => _stored.Count;
        internal bool IsStored(ulong id) => _stored.Contains(id);
        /// <summary>
        /// This exposes the live set rather than a copy, so enumerating it while a release removes
        /// entries throws.
        /// </summary>
        internal IEnumerable<ulong> StoredItemIds => _stored;
        /// <summary>
        /// True only for a roster entry whose item still resolves, is spawned and whose name
        /// RaptorWeddingRingRules accepts as a wedding ring.
        /// </summary>
        internal bool IsStoredWeddingRing(ulong id)
        {
            if (!_stored.Contains(id)) return false;
            var item = Resolve(id);
            return item != null && item.NetworkObject != null &&
                item.NetworkObject.IsSpawned &&
                RaptorWeddingRingRules.IsWeddingRing(item.itemProperties?.itemName);
        }

        /// <summary>
        /// Returns the live loaded shotgun with the lowest original network ID,
        /// or null. Empty/unloaded shotguns remain edible, but are not combat
        /// payloads. The table is keyed by original item ID, never by category.
        /// </summary>
        internal ShotgunItem FindLoadedShotgun()
        {
            ShotgunItem best = null;
            ulong bestId = ulong.MaxValue;
            foreach (ulong id in _stored)
            {
                // Skipping ids that are not below the current best makes the HashSet's scan order
                // irrelevant, so the lowest loaded id wins. For example, with loaded shotguns 9
                // and 4 the result is 4 in either scan order. Ids that do not resolve, or that
                // hold zero shells, are passed over.
                if (id >= bestId) continue;
                if (Resolve(id) is ShotgunItem shotgun && shotgun.shellsLoaded > 0)
                {
                    best = shotgun;
                    bestId = id;
                }
            }
            return best;
        }

        /// <summary>
        /// Null unless the id is in the roster and resolves to a shotgun.
        /// </summary>
        internal ShotgunItem GetStoredShotgun(ulong id) =>
            _stored.Contains(id) ? Resolve(id) as ShotgunItem : null;
        /// <summary>
        /// Returns every stored shotgun as a new list, loaded or not, skipping ids that do not
        /// resolve.
        /// </summary>
        internal List<ShotgunItem> StoredShotguns()
        {
            var shotguns = new List<ShotgunItem>();
            foreach (var id in _stored)
                if (Resolve(id) is ShotgunItem shotgun)
                    shotguns.Add(shotgun);
            return shotguns;
        }
        /// <summary>
        /// True when any roster entry resolves to an item whose name passes IsGoldBar. Unresolved
        /// ids are skipped.
        /// </summary>
        internal bool HasStoredGoldBar
        {
            get
            {
                foreach (ulong id in _stored)
                {
                    var item = Resolve(id);
                    if (item != null && RaptorStoredUtilityRules.IsGoldBar(item.itemProperties?.itemName))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Picks the air horn with the lowest id whose NoisemakerProp has a non-null first clip. A
        /// horn without a usable clip is passed over, so a higher id can still win. Returns null if
        /// no horn qualifies.
        /// </summary>
        internal AudioClip FindStoredAirHornWarning()
        {
            ulong bestId = ulong.MaxValue;
            AudioClip best = null;
            foreach (ulong id in _stored)
            {
                if (id >= bestId) continue;
                var item = Resolve(id);
                if (item == null ||
                    !RaptorStoredUtilityRules.IsAirHorn(item.itemProperties?.itemName))
                    continue;
                if (!(item is NoisemakerProp horn)) continue;
                var clips = horn.noiseSFX;
                if (clips == null || clips.Length == 0 || clips[0] == null) continue;
                bestId = id;
                best = clips[0];
            }
            return best;
        }

        /// <summary>
        /// True when any resolvable roster entry's name passes RaptorAxleRules.IsEligible.
        /// </summary>
        internal bool HasStoredAxleItem
        {
            get
            {
                foreach (ulong id in _stored)
                {
                    var item = Resolve(id);
                    if (item != null &&
                        RaptorAxleRules.IsEligible(item.itemProperties?.itemName)) return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Must run once before use. It registers the named message handler for this instance,
        /// hooks client connections and only then sets _ready. With no NetworkManager it returns
        /// early, and the component stays inert because _ready remains false.
        /// </summary>
        internal void Initialize()
        {
            _network = AI.NetworkManager; if (_network == null) return;
            // The network object id in the channel name gives each instance its own channel.
            // Payloads do not carry that id, so this is what keeps messages for different
            // instances apart.
            _channel = "LethalRaptor.Items.v1." + AI.NetworkObjectId.ToString();
            _network.CustomMessagingManager.RegisterNamedMessageHandler(_channel, Receive);
            _network.OnClientConnectedCallback += Connected; _ready = true;
        }

        /// <summary>
        /// Runs on every ready peer for each tongue snapshot. The first part records the contact,
        /// captures item effects and drives the feed visual. The second part acts only on the
        /// client whose local player is the snapshot's target, making that player drop the targeted
        /// item through the game's own discard.
        /// </summary>
        internal void HandleTongueSnapshot(TongueSnapshot shot)
        {
            if (_ready)
            {
                if (shot.Contact == TongueContact.HeldItem && shot.ItemId != ulong.MaxValue &&
                    shot.Phase >= TonguePhase.Pulling && shot.Phase <= TonguePhase.Swallowing)
                {
                    // A contact stays valid for 12 s after the latest snapshot in the
                    // pulling-to-swallowing phases. Tick prunes expired entries, and
                    // ConvertZedOnServer refuses a conversion without one.
                    _recentTongueItemContacts[shot.ItemId] = Time.time + 12f;
                }
                if (shot.Contact == TongueContact.HeldItem && shot.ItemId != ulong.MaxValue &&
                    shot.Phase >= TonguePhase.Pulling && shot.Phase <= TonguePhase.Swallowing)
                {
                    var capturedItem = Resolve(shot.ItemId);
                    if (capturedItem != null) AI.ItemEffects?.CaptureOnContact(capturedItem, shot.ItemId);
                }
                TrackTongueItemVisual(shot);
            }

            // Uses the same phase window as above, plus a guard so that one shot sequence triggers
            // at most one discard.
            if (!_ready || shot.Contact != TongueContact.HeldItem || shot.ItemId == ulong.MaxValue ||
                shot.Phase < TonguePhase.Pulling || shot.Phase > TonguePhase.Swallowing ||
                _lastLocalDiscardSequence == shot.Sequence) return;
            // With no StartOfRound instance there is no local player, so nothing is discarded.
            var player = StartOfRound.Instance != null
                ? StartOfRound.Instance.localPlayerController
                : null;
            // Only the local, owning, living player named by the snapshot may discard.
            if (player == null || !player.IsOwner || player.playerClientId != shot.PlayerId ||
                player.isPlayerDead) return;
            var held = player.currentlyHeldObjectServer;
            // The held object must be exactly the captured, spawned item, and no grab animation
            // may be running. Otherwise the discard is skipped, and a later snapshot of the same
            // shot can try again.
            if (held == null || held.NetworkObject == null || !held.NetworkObject.IsSpawned ||
                held.NetworkObjectId != shot.ItemId || !player.isHoldingObject ||
                player.isGrabbingObjectAnimation) return;
            // Recorded before the call so that a repeat snapshot of this shot does nothing. The
            // catch below resets it, so a failed discard is retried on a later snapshot and the
            // item is not deleted.
            _lastLocalDiscardSequence = shot.Sequence;
            try
            {
                // Dropping through the player's own discard keeps the drop on the game's
                // synchronized path. The server-side consume and conversion steps wait until the
                // item is no longer held before they act.
                player.DiscardHeldObject(false, null, Vector3.zero, true);
                RaptorPlugin.Log.LogInfo(
                    "[ItemFeeding] player " + player.playerClientId + " released captured item " +
                    shot.ItemId + " using native synchronized discard; shot=" + shot.Sequence);
            }
            catch (Exception ex)
            {
                _lastLocalDiscardSequence = ulong.MaxValue;
                RaptorPlugin.Log.LogWarning(
                    "[ItemFeeding] native discard failed; will retry without deleting item: " +
                    RaptorPrivacy.Error(ex));
            }
        }

        /// <summary>
        /// Keeps at most one feed visual in step with the tongue. A visual is wanted only while
        /// reeling or swallowing a held item. A snapshot for another shot or item, or an
        /// interruption, ends the current visual first, and no new visual is made for an item
        /// already in the roster.
        /// </summary>
        void TrackTongueItemVisual(TongueSnapshot shot)
        {
            bool wantsVisual = shot.Contact == TongueContact.HeldItem &&
                shot.ItemId != ulong.MaxValue &&
                shot.Phase is TonguePhase.Reeling or TonguePhase.Swallowing;
            if (_feedVisual != null &&
                (_feedVisual.ShotSequence != shot.Sequence ||
                 _feedVisual.ItemId != shot.ItemId ||
                 shot.Contact == TongueContact.Interrupted)) EndTongueItemVisual();
            if (wantsVisual && _feedVisual == null && !_stored.Contains(shot.ItemId))
            {
                var item = Resolve(shot.ItemId);
                if (item != null)
                {
                    _feedVisual = new RaptorItemFeedVisual(item, shot.ItemId, shot.Sequence);
                    _feedVisualDeadline = Time.time + 1.8f + 5f;
                    RaptorPlugin.Log.LogInfo(
                        "[ItemFeeding] tongue handoff start " +
                        "id=" + shot.ItemId +
                        "; visual mesh parts=" + _feedVisual.RenderedParts +
                        "; real item concealed before native drop");
                }
            }
            // Once the item is both stored and concealed, the visual ends without restoring the
            // original, because concealment has taken over. Otherwise it stays until the tongue no
            // longer wants it and the deadline has passed, and then restores the original.
            if (_feedVisual != null)
            {
                if (_stored.Contains(_feedVisual.ItemId) && _hidden.ContainsKey(_feedVisual.ItemId))
                    EndTongueItemVisual(restoreOriginal: false);
                else if (!wantsVisual && Time.time >= _feedVisualDeadline)
                    EndTongueItemVisual();
            }
        }

        /// <summary>
        /// A no-op when no feed visual exists.
        /// </summary>
        internal void PresentTongueItem(TongueSnapshot shot, Vector3 muzzle, Vector3 mouth, double now)
        {
            _feedVisual?.Present(shot, muzzle, mouth, now);
        }

        /// <summary>
        /// Disposes the visual and optionally restores the original item's look. If the item never
        /// reached the roster, its effect capture is discarded as well.
        /// </summary>
        void EndTongueItemVisual(bool restoreOriginal = true)
        {
            if (_feedVisual == null) return;
            ulong itemId = _feedVisual.ItemId;
            _feedVisual.Dispose(restoreOriginal);
            _feedVisual = null;
            if (!_stored.Contains(itemId)) AI.ItemEffects?.DiscardCapture(itemId);
            if (restoreOriginal && !_stored.Contains(itemId))
                RaptorPlugin.Log.LogInfo(
                    "[ItemFeeding] interrupted/expired tongue handoff restored original item id=" +
                    itemId);
        }

        /// <summary>
        /// Called only after a live tongue contact.
        /// Preserves the original item and only records a roster entry.
        /// </summary>
        internal bool TryStoreOnGulp(ulong itemId, ulong feederId)
        {
            // Only the owner decides what happens to a gulped item. Calls made while dead, while
            // raging or with the sentinel id do nothing and return false.
            if (!_ready || !AI.IsOwner || AI.isEnemyDead || AI.IsRaging || itemId == ulong.MaxValue) return false;
            // An id already stored, consumed or in a Zed conversion returns true with no side
            // effects. That makes repeated gulp calls for the same item harmless.
            if (_stored.Contains(itemId) || _consumedPickles.Contains(itemId) || _consumedJetpacks.Contains(itemId) || _consumedCandy.Contains(itemId) || _consumedChemicalJugs.Contains(itemId) ||
                _consumedMasks.Contains(itemId) || _consumedHumanParts.Contains(itemId) || _consumedTzp.Contains(itemId) || _consumedWeedKillers.Contains(itemId) ||
                _consumedSapsuckerEggs.Contains(itemId) ||
                _consumedPills.Contains(itemId) ||
                _pendingOwnerZed.ContainsKey(itemId) || _convertedZedDogs.ContainsKey(itemId)) return true;
            // The branches below are tried in order and the first match wins: Zed Dog, sapsucker
            // egg, Pill bottle, Pickles, Weed Killer, Jetpack, TZP, candy, human part, chemical
            // jug, mask. An item matching none of them is stored.
            var item = Resolve(itemId);
            // A held item returns false. The original must be free before anything is done with
            // it.
            if (item == null || item.isHeld || item.isHeldByEnemy || item.heldByPlayerOnServer ||
                item.playerHeldBy != null) return false;

            // Zed Dog conversion is requested from the server; the original
            // stays until the server confirms the replacement.
            if (RaptorBlackPlushRules.IsZedDog(item.itemProperties?.itemName))
            {
                // Pending conversions count against the cap because each one will add a
                // replacement to the roster. For example, 63 stored plus 1 pending already reaches
                // 64, so a further Zed Dog is refused.
                if (_stored.Count + _pendingOwnerZed.Count >= MaxStoredItems) return false;
                _pendingOwnerZed[itemId] = new ZedConversionRequest
                {
                    FeederId = feederId, ExpiresAt = Time.time + 14f,
                    NextRequestAt = Time.time + 1.5f
                };
                // The original is hidden now and the visual is dropped without restoring it. The
                // item stays in the world until the server confirms the conversion, or until
                // Tick's 14 s expiry reveals it again.
                HideIfReady(itemId); EndTongueItemVisual(restoreOriginal: false);
                AI.ItemEffects?.DiscardCapture(itemId);
                RequestZedConversion(itemId);
                RaptorPlugin.Log.LogInfo(
                    "[BlackPlush] owner requested Zed Dog " + itemId +
                    " -> blackraptorplush; " +
                    "original retained until server confirms real replacement.");
                return true;
            }

            // An egg that TryConsumeEgg refuses falls through to the later branches. If incubation
            // is later rejected, RestoreRejectedSapsuckerEgg reveals the egg again.
            if (item is KiwiBabyItem sapsuckerEgg &&
                AI.SapsuckerIncubation != null &&
                AI.SapsuckerIncubation.TryConsumeEgg(itemId))
            {
                _consumedSapsuckerEggs.Add(itemId);
                HideIfReady(itemId); EndTongueItemVisual(restoreOriginal: false);
                AI.ItemEffects?.DiscardCapture(itemId);

                // Eggs use a normal satisfaction and can start a feeder Hunt.
                AI.SetSatisfiedRandom();
                var feederEgg = AI.Stomach.FindPlayer(feederId);
                if (feederEgg != null) AI.TryStartOrRefreshHuntAfterFeeding(feederEgg);
                RaptorPlugin.Log.LogInfo(
                    "[Sapsucker] swallowed native KiwiBabyItem egg=" + itemId +
                    ", normal 20-40s satisfaction; pending server confirmation.");
                return true;
            }

            // The Pill bottle check runs before the shared Pickles branch.
            if (RaptorPillTailRules.IsPillBottle(item.itemProperties?.itemName) &&
                AI.PillTailTransfer != null && AI.PillTailTransfer.TryActivate(itemId))
            {
                _consumedPills.Add(itemId);
                HideIfReady(itemId); EndTongueItemVisual(restoreOriginal: false);
                AI.ItemEffects?.DiscardCapture(itemId);
                // Passing true lets the server open a despawn window if the bottle is still held
                // when it checks.
                ConsumePill(itemId, true);
                AI.SetSatisfiedRandom();
                var feederPill = AI.Stomach.FindPlayer(feederId);
                if (feederPill != null) AI.TryStartOrRefreshHuntAfterFeeding(feederPill);
                RaptorPlugin.Log.LogInfo("[PillTail] consumed Pill bottle=" + itemId +
                    ", current living captives moved to tail; other items/monsters unchanged.");
                return true;
            }

            // Pickles jar: consumed at the gulp moment. Not stored, no Hunt.
            if (RaptorContainedItemRules.IsPickles(item.itemProperties?.itemName))
            {
                // Shares the sequence used by the other consume branches: record the id, conceal
                // it, end the visual without restoring, drop the capture, then ask the server to
                // despawn.
                _consumedPickles.Add(itemId);
                HideIfReady(itemId);
                EndTongueItemVisual(restoreOriginal: false);
                AI.ItemEffects?.DiscardCapture(itemId);
                ConsumePickles(itemId, true);
                AI.SetSatisfiedRandom();
                AI.QueuePickleRegurgitation();
                RaptorPlugin.Log.LogInfo(
                    "[Pickles] jar " + itemId +
                    " expended at gulp; satisfied 20–40s; not stored; no Hunt/Rage caused.");
                return true;
            }

            // Weed Killer: consume the original immediately, cure infected
            // living captives, and skip the stomach store path.
            if (item is SprayPaintItem weedKiller &&
                RaptorWeedKillerRules.IsNativeBottle(
                    true, weedKiller.isWeedKillerSprayBottle))
            {
                // The cure itself runs on the server inside ConsumeWeedKiller, not in this branch.
                _consumedWeedKillers.Add(itemId);
                HideIfReady(itemId); EndTongueItemVisual(restoreOriginal: false);
                AI.ItemEffects?.DiscardCapture(itemId);
                ConsumeWeedKiller(itemId, true);
                AI.SetSatisfiedRandom();
                AI.QueuePickleRegurgitation();
                RaptorPlugin.Log.LogInfo(
                    "[WeedKiller] original bottle=" + itemId +
                    " gulped; requested immediate cure of all living captives; " +
                    "pickle-style non-Rage regurgitation queued; no Hunt and no stored item.");
                return true;
            }

            // Jetpack: permanently consumed as fuel. It is not stored and
            // not regurgitated.
            if (item is JetpackItem jetpack)
            {
                // Charge is read before anything changes. A missing battery counts as 0 charge,
                // and missing properties count as 0 usage.
                float charge = jetpack.insertedBattery != null ? jetpack.insertedBattery.charge : 0f;
                float usage = jetpack.itemProperties?.batteryUsage ?? 0f;
                // Unlike most consume branches, this path neither sets satisfaction nor starts a
                // feeder Hunt.
                _consumedJetpacks.Add(itemId); HideIfReady(itemId);
                EndTongueItemVisual(restoreOriginal: false);
                AI.ItemEffects?.DiscardCapture(itemId);
                AI.JetpackFlight?.Consumed(itemId, charge, usage);
                ConsumeJetpack(itemId, true);
                RaptorPlugin.Log.LogInfo("[JetpackFlight] item " + itemId +
                    " permanently consumed at gulp; " +
                    "batteryCharge=" + charge.ToString("0.000") + " / usage=" + usage.ToString("0.00") +
                    "s; no item stored, no Hunt triggered.");
                return true;
            }
            // TZP-Inhalant: consumed on swallow; queues a Rage window.
            if (item is TetraChemicalItem tzp)
            {
                // The rage window is queued instead of satisfaction, and no feeder Hunt is
                // started.
                _consumedTzp.Add(itemId);
                HideIfReady(itemId);
                EndTongueItemVisual(restoreOriginal: false);
                AI.ItemEffects?.DiscardCapture(itemId);
                AI.QueueTzpRage(itemId);
                ConsumeTzp(itemId, true);
                RaptorPlugin.Log.LogInfo("[TZP] consumed original TZP-Inhalant " + itemId +
                    "; 60s Rage combat + 40% Candy speed; no regurgitation, no normal feeder Hunt.");
                return true;
            }

            if (RaptorContainedItemRules.IsCandyRushConsumable(item.itemProperties?.itemName))
            {
                string itemName = item.itemProperties.itemName;
                _consumedCandy.Add(itemId);
                HideIfReady(itemId);
                EndTongueItemVisual(restoreOriginal: false);
                AI.ItemEffects?.DiscardCapture(itemId);
                AI.CandyRush?.Consumed(itemId, itemName);
                ConsumeCandy(itemId, true);
                // The feeder is looked up before satisfaction is set, and a Hunt only starts if
                // the feeder is found.
                var candyFeeder = AI.Stomach.FindPlayer(feederId);
                AI.SetSatisfiedRandom();
                if (candyFeeder != null) AI.TryStartOrRefreshHuntAfterFeeding(candyFeeder);
                RaptorPlugin.Log.LogInfo(
                    "[CandyRush] " + itemName + " " + itemId +
                    " permanently consumed on gulp; " +
                    "boost 40% for roaming/Hunt/Rage, duration 30s; never stored or regurgitated.");
                return true;
            }
            if (RaptorContainedItemRules.IsHumanTasteConsumable(item.itemProperties?.itemName))
            {
                string itemName = item.itemProperties.itemName;
                // This branch neither sets satisfaction nor starts a feeder Hunt. Its timing comes
                // from AI.HumanTaste.
                _consumedHumanParts.Add(itemId);
                HideIfReady(itemId);
                EndTongueItemVisual(restoreOriginal: false);
                AI.ItemEffects?.DiscardCapture(itemId);
                AI.HumanTaste?.Consumed(itemId, itemName);
                ConsumeHumanPart(itemId, true);
                RaptorPlugin.Log.LogInfo(
                    "[HumanTaste] " + itemName + " " + itemId +
                    " permanently consumed on gulp; " +
                    "30s 1.7x timed Hunt, target locked, held items bypassed, 3s tongue cooldown.");
                return true;
            }
            if (RaptorContainedItemRules.IsChemicalJug(item.itemProperties?.itemName))
            {
                // This path sets satisfaction and queues regurgitation, but starts no feeder Hunt.
                _consumedChemicalJugs.Add(itemId); HideIfReady(itemId);
                EndTongueItemVisual(restoreOriginal: false);
                AI.ItemEffects?.DiscardCapture(itemId);
                AI.SetSatisfiedRandom();
                AI.QueueChemicalRegurgitation();
                ConsumeChemicalJug(itemId, true);
                RaptorPlugin.Log.LogInfo("[ChemicalJug] consumed original jug " + itemId +
                    " on gulp; queued full regurgitation and subsequent ten-second daze; no Hunt/Rage.");
                return true;
            }

            // Recognized mask path. Only masks accepted by corruption are
            // consumed; other masks fall through to the normal store path.
            if (item is HauntedMaskItem mask && AI.MaskCorruption != null &&
                AI.MaskCorruption.Consumed(itemId, mask))
            {
                // Reached only after MaskCorruption.Consumed accepted the mask in the condition
                // above. The server checks the mask type again before it despawns anything.
                _consumedMasks.Add(itemId); HideIfReady(itemId);
                EndTongueItemVisual(restoreOriginal: false);
                AI.ItemEffects?.DiscardCapture(itemId);
                ConsumeMask(itemId, true);
                AI.SetSatisfiedRandom();
                var maskFeeder = AI.Stomach.FindPlayer(feederId);
                if (maskFeeder != null) AI.TryStartOrRefreshHuntAfterFeeding(maskFeeder);
                RaptorPlugin.Log.LogInfo(
                    "[MaskCorruption] permanently consumed mask=" + itemId +
                    " with swallowed captive; " +
                    "five-second native death scheduled, Masked pending future regurgitation.");
                return true;
            }

            // Store path: the item is refused with false once the roster holds 64 entries.
            if (_stored.Count >= MaxStoredItems || !_stored.Add(itemId)) return false;
            // Concealment is retried if it cannot happen yet, because Tick keeps calling
            // HideIfReady for roster entries that are not concealed.
            HideIfReady(itemId);
            // Only the server marks a Black Plush as contained. Receive does the same when the
            // store arrives from a remote owner.
            if (_network != null && _network.IsServer &&
                item is RaptorBlackPlushItem blackPlush) blackPlush.SetContainedOnServer(true);
            AI.ItemEffects?.Stored(itemId, item);
            AI.ShotgunAttack?.Stored(item);
            if (RaptorWhoopieRules.IsCushion(item.itemProperties?.itemName))
                AI.WhoopieSounds?.Stored(itemId);
            // Broadcast informs the other peers, and the periodic resync is pushed 8 s ahead
            // because they have just received the change.
            Broadcast(StoreOp, itemId, Vector3.zero);
            _nextRosterSyncAt = Time.time + 8f;
            // Looked up before the wedding-ring check so that the ordinary path below can use it.
            var feeder = AI.Stomach.FindPlayer(feederId);
            if (RaptorWeddingRingRules.IsWeddingRing(item.itemProperties?.itemName))
            {
                // An activated wedding ring must not begin the ordinary
                // satisfaction/regurgitation cooldown.
                if (AI.WeddingRing?.TryActivateFromGulp(itemId, feederId) == true)
                {
                    RaptorPlugin.Log.LogInfo(
                        "[WeddingRing] original item '" +
                        (item.itemProperties?.itemName ?? "unknown") +
                        "' id=" + itemId + " stored; first-use claim pending/active; " +
                        "no satisfaction cooldown, other players remain tongue-eligible.");
                    return true;
                }
            }
            // Ordinary path: satisfaction always starts. A Hunt starts only if the feeder was
            // found and TryStartOrRefreshHuntAfterFeeding agrees.
            AI.SetSatisfiedRandom();
            bool resumed = feeder != null && AI.TryStartOrRefreshHuntAfterFeeding(feeder);
            RaptorPlugin.Log.LogInfo("[ItemFeeding] swallowed real item '" +
                (item.itemProperties?.itemName ?? "unknown") + "' " +
                "id=" + itemId + " from player=" + feederId + "; stored=" + _stored.Count +
                "; hunt=" + (resumed ? "started/refreshed immediately" : "not started (ineligible feeder or Rage)"));
            return true;
        }

        /// <summary>
        /// Checks capacity for a batch of count items without storing anything. The rule itself
        /// lives in RaptorCruiserRules.CapacityAllows.
        /// </summary>
        internal bool CanStoreCruiserCargo(int count)
        {
            return _ready && RaptorCruiserRules.CapacityAllows(_stored.Count, count, MaxStoredItems);
        }

        /// <summary>
        /// Stores cargo with no gulp effect: no satisfaction, no Hunt and no consume branch. It
        /// requires the owner, a live spawned item that nobody holds, and a free roster slot.
        /// </summary>
        internal bool TryStoreCruiserCargo(ulong id)
        {
            if (!_ready || !AI.IsOwner || AI.isEnemyDead || _stored.Contains(id) ||
                _stored.Count >= MaxStoredItems) return false;
            var item = Resolve(id);
            if (item == null || item.NetworkObject == null || !item.NetworkObject.IsSpawned ||
                item.isHeld || item.playerHeldBy != null || item.heldByPlayerOnServer ||
                item.isHeldByEnemy) return false;
            // Reparents the item first so it keeps its world pose but no longer follows whatever
            // carried it.
            DetachCruiserCargo(new[] { id });
            if (!_stored.Add(id)) return false;
            HideIfReady(id);
            if (_network != null && _network.IsServer && item is RaptorBlackPlushItem blackPlush)
                blackPlush.SetContainedOnServer(true);
            AI.ItemEffects?.Stored(id, item);
            AI.ShotgunAttack?.Stored(item);
            if (RaptorWhoopieRules.IsCushion(item.itemProperties?.itemName))
                AI.WhoopieSounds?.Stored(id);
            Broadcast(StoreOp, id, Vector3.zero);
            _nextRosterSyncAt = Time.time + 8f;
            RaptorPlugin.Log.LogInfo("[CruiserCargo] stored original scrap=" + id + "; no gulp effect");
            return true;
        }

        /// <summary>
        /// Undoes TryStoreCruiserCargo. It removes the id, notifies the effect systems, reveals the
        /// item at position and broadcasts the release. If the object has already despawned, Reveal
        /// queues it in _pendingReleases and only the roster entry is cleared.
        /// </summary>
        internal bool ReleaseCruiserCargo(ulong id, Vector3 position)
        {
            if (!_ready || !AI.IsOwner || !_stored.Contains(id)) return false;
            bool missing = Resolve(id) == null;
            _stored.Remove(id);
            AI.WhoopieSounds?.Released(id);
            AI.ItemEffects?.Released(id);
            AI.ShotgunAttack?.Released(id);
            Reveal(id, position);
            Broadcast(ReleaseOp, id, position);
            if (missing) RaptorPlugin.Log.LogWarning(
                "[CruiserCargo] rollback id=" + id +
                ": native object already despawned; roster cleared without duplication");
            else RaptorPlugin.Log.LogInfo("[CruiserCargo] rolled back original scrap id=" + id);
            // Returns whether the id has left the roster.
            return !_stored.Contains(id);
        }

        /// <summary>
        /// Moves each free item under the map props container, or to the scene root, keeping its
        /// world position. Held and unresolved items are left where they are.
        /// </summary>
        internal void DetachCruiserCargo(IEnumerable<ulong> ids)
        {
            foreach (ulong id in ids)
            {
                var item = Resolve(id);
                if (item == null || item.isHeld || item.playerHeldBy != null || item.isHeldByEnemy)
                    continue;
                if (RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null)
                    item.transform.SetParent(RoundManager.Instance.mapPropsContainer.transform, true);
                else item.transform.SetParent(null, true);
            }
        }

        /// <summary>
        /// Regurgitates one stored item, preserving the original item instance.
        /// </summary>
        internal bool RegurgitateOne()
        {
            // Takes whichever id the HashSet yields first. That order is unspecified, so the
            // released item is arbitrary.
            if (!_ready || !AI.IsOwner || _stored.Count == 0) return false;
            ulong id = ulong.MaxValue;
            foreach (var stored in _stored) { id = stored; break; }
            if (id == ulong.MaxValue) return false;
            Vector3 pos = EjectPosition();
            // The id is removed before Reveal, so a feed visual for this id that ends inside
            // Reveal sees the item as no longer stored.
            _stored.Remove(id);
            AI.WhoopieSounds?.Released(id);
            AI.ItemEffects?.Released(id);
            AI.ShotgunAttack?.Released(id);
            Reveal(id, pos);
            Broadcast(ReleaseOp, id, pos);
            RaptorPlugin.Log.LogInfo("[ItemFeeding] regurgitated item " + id + "; stored=" + _stored.Count);
            return true;
        }

        /// <summary>Regurgitates a finite amount for a currently playing mouth clip. count=0 releases none.</summary>
        internal int RegurgitateItems(int requestedCount, Vector3 mouthPosition)
        {
            // Releases at most what RaptorRegurgitationPlan allows for the current roster size and
            // request. A request of zero or less releases nothing.
            if (!_ready || !AI.IsOwner || requestedCount <= 0 || _stored.Count == 0) return 0;
            int limit = RaptorRegurgitationPlan.ItemCountToRelease(_stored.Count, requestedCount);
            int released = 0;
            // Iterates over a copy because entries are removed inside the loop.
            foreach (ulong id in new List<ulong>(_stored))
            {
                // The lateral offset centres the row on the mouth. With limit 3 the items land at
                // -0.45, 0 and +0.45 along the right axis, each 0.25 ahead of the mouth.
                if (released >= limit) break;
                // Front-facing mouth ejection, slightly separated by lateral offset to avoid overlap.
                Vector3 pos = mouthPosition + AI.transform.forward * 0.25f +
                    AI.transform.right * ((released - (limit - 1) * 0.5f) * 0.45f);
                _stored.Remove(id);
                AI.WhoopieSounds?.Released(id);
                AI.ItemEffects?.Released(id);
                AI.ShotgunAttack?.Released(id);
                Reveal(id, pos);
                Broadcast(ReleaseOp, id, pos);
                released++;
            }
            RaptorPlugin.Log.LogInfo("[ItemFeeding] regurgitated " + released + "/" + limit + " stored item(s) on animation completion; stored=" + _stored.Count);
            return released;
        }

        /// <summary>
        /// Releases every stored item in a grid around the given center.
        /// </summary>
        internal void ReleaseAllAt(Vector3 center, string reason)
        {
            // Unlike RegurgitateItems, this releases the whole roster whatever its size.
            if (!_ready || !AI.IsOwner || _stored.Count == 0) return;
            int released = 0;
            foreach (ulong id in new List<ulong>(_stored))
            {
                _stored.Remove(id);
                AI.WhoopieSounds?.Released(id);
                AI.ItemEffects?.Released(id);
                AI.ShotgunAttack?.Released(id);
                // Places items on a grid of five columns 0.45 apart and five rows 0.4 apart, 0.6
                // above center. For example, released = 7 gives column 7 % 5 = 2, so x is 0, and
                // row 7 / 5 = 1, so z is -0.4. From released = 25 the positions repeat.
                Vector3 pos = center + new Vector3((released % 5 - 2) * 0.45f, 0.6f,
                    (released / 5 % 5 - 2) * 0.4f);
                Reveal(id, pos);
                Broadcast(ReleaseOp, id, pos);
                released++;
            }
            RaptorPlugin.Log.LogInfo("[ItemFeeding] released ALL " + released +
                " original stored items at " + center + " (" + reason + ").");
        }

        /// <summary>
        /// Returns the roster size read before ReleaseAllAt empties it.
        /// </summary>
        internal int RegurgitateAllItems(Vector3 mouthPosition)
        {
            if (!_ready || !AI.IsOwner) return 0;
            int count = _stored.Count;
            ReleaseAllAt(mouthPosition, "Chemical jug regurgitation");
            return count;
        }

        /// <summary>
        /// Spreads items in a line along the right axis at the eject point. The offsets are -1,
        /// -0.5, 0, 0.5 and 1, repeating every five items.
        /// </summary>
        internal void ReleaseAll(string reason)
        {
            if (!_ready || !AI.IsOwner || _stored.Count == 0) return;
            Vector3 center = EjectPosition();
            int i = 0;
            foreach (ulong id in new List<ulong>(_stored))
            {
                _stored.Remove(id);
                AI.WhoopieSounds?.Released(id);
                AI.ItemEffects?.Released(id);
                AI.ShotgunAttack?.Released(id);
                Vector3 pos = center + AI.transform.right * ((i++) % 5 - 2) * 0.5f;
                Reveal(id, pos);
                Broadcast(ReleaseOp, id, pos);
            }
            RaptorPlugin.Log.LogInfo("[ItemFeeding] released all stored items (" + reason + ").");
        }

        /// <summary>
        /// Per-call maintenance. Owner work and server work are gated separately inside, and each
        /// loop walks a copy because retries remove entries.
        /// </summary>
        internal void Tick()
        {
            if (!_ready) return;
            if (AI.IsOwner && _pendingOwnerZed.Count > 0)
            {
                // Owner side: an expired request gives the original back at the eject position.
                // Otherwise the request is resent every 1.5 s, which covers a lost message or a
                // server that is still waiting for the drop.
                foreach (var pending in new List<KeyValuePair<ulong, ZedConversionRequest>>(_pendingOwnerZed))
                {
                    if (Time.time >= pending.Value.ExpiresAt)
                    {
                        _pendingOwnerZed.Remove(pending.Key);
                        Reveal(pending.Key, EjectPosition());
                        RaptorPlugin.Log.LogWarning(
                            "[BlackPlush] conversion " + pending.Key +
                            " timed out; original item restored when available.");
                    }
                    else if (Time.time >= pending.Value.NextRequestAt)
                    {
                        pending.Value.NextRequestAt = Time.time + 1.5f;
                        RequestZedConversion(pending.Key);
                    }
                }
            }
            // Retain only fresh local item-contact evidence. Server conversion
            // still verifies recent same-item contact before the original is destroyed.
            foreach (ulong contactId in new List<ulong>(_recentTongueItemContacts.Keys))
                if (Time.time > _recentTongueItemContacts[contactId])
                    _recentTongueItemContacts.Remove(contactId);
            // Server side: each pending conversion is retried with allowRetry false, so its
            // original deadline stands. Once that deadline passes, the conversion is rejected and
            // the owner is told.
            if (_network != null && _network.IsServer && _pendingServerZed.Count > 0)
            {
                foreach (ulong deadlineId in new List<ulong>(_pendingServerZed.Keys))
                    if (_pendingServerZed.TryGetValue(deadlineId, out float deadline))
                    {
                        if (Time.time > deadline)
                        {
                            _pendingServerZed.Remove(deadlineId);
                            RejectZedConversion(deadlineId, "native drop did not complete in time");
                        }
                        else ConvertZedOnServer(deadlineId, false);
                    }
            }
            // Hide any stored item that was still held when it was stored.
            foreach (ulong storedId in _stored)
                if (!_hidden.ContainsKey(storedId)) HideIfReady(storedId);
            // The despawn loops below share one shape. Past the deadline, the entry is dropped and
            // the item is left alone. Before it, the consume call retries without extending the
            // deadline. A successful despawn or a failed check removes the entry inside the
            // consume method.
            if (_network != null && _network.IsServer && _pendingPillDespawn.Count > 0)
            {
                foreach (ulong id in new List<ulong>(_pendingPillDespawn.Keys))
                {
                    if (Time.time > _pendingPillDespawn[id])
                    {
                        _pendingPillDespawn.Remove(id);
                        RaptorPlugin.Log.LogWarning("[PillTail] Pill bottle " + id +
                            " remained held past native-drop grace; not forcibly deleted.");
                    }
                    else ConsumePill(id, false);
                }
            }
            if (_network != null && _network.IsServer && _pendingPickleDespawn.Count > 0)
            {
                foreach (ulong id in new List<ulong>(_pendingPickleDespawn.Keys))
                {
                    if (_pendingPickleDespawn.TryGetValue(id, out float deadline))
                    {
                        if (Time.time > deadline)
                        {
                            _pendingPickleDespawn.Remove(id);
                            RaptorPlugin.Log.LogWarning("[Pickles] jar " + id +
                                " still held after drop grace; server did not destroy it.");
                        }
                        else ConsumePickles(id, false);
                    }
                }
            }
            if (_network != null && _network.IsServer && _pendingJetpackDespawn.Count > 0)
            {
                foreach (ulong id in new List<ulong>(_pendingJetpackDespawn.Keys))
                {
                    if (_pendingJetpackDespawn.TryGetValue(id, out float deadline))
                    {
                        if (Time.time > deadline)
                        {
                            _pendingJetpackDespawn.Remove(id);
                            RaptorPlugin.Log.LogWarning("[JetpackFlight] item " + id +
                                " was still held after native-drop grace; despawn not forced.");
                        }
                        else ConsumeJetpack(id, false);
                    }
                }
            }
            if (_network != null && _network.IsServer && _pendingWeedKillerDespawn.Count > 0)
            {
                foreach (ulong id in new List<ulong>(_pendingWeedKillerDespawn.Keys))
                {
                    if (_pendingWeedKillerDespawn.TryGetValue(id, out float deadline))
                    {
                        if (Time.time > deadline)
                        {
                            _pendingWeedKillerDespawn.Remove(id);
                            RaptorPlugin.Log.LogWarning("[WeedKiller] original bottle " + id +
                                " remained held past native drop grace; cure applied but " +
                                "bottle was not force-deleted.");
                        }
                        else ConsumeWeedKiller(id, false);
                    }
                }
            }
            if (_network != null && _network.IsServer && _pendingChemicalDespawn.Count > 0)
            {
                foreach (ulong id in new List<ulong>(_pendingChemicalDespawn.Keys))
                {
                    if (_pendingChemicalDespawn.TryGetValue(id, out float deadline))
                    {
                        if (Time.time > deadline)
                        {
                            _pendingChemicalDespawn.Remove(id);
                            RaptorPlugin.Log.LogWarning("[ChemicalJug] original " + id +
                                " remained held past drop grace; not forcibly despawned.");
                        }
                        else ConsumeChemicalJug(id, false);
                    }
                }
            }
            if (_network != null && _network.IsServer && _pendingTzpDespawn.Count > 0)
            {
                foreach (ulong id in new List<ulong>(_pendingTzpDespawn.Keys))
                {
                    if (_pendingTzpDespawn.TryGetValue(id, out float deadline))
                    {
                        if (Time.time >= deadline)
                        {
                            _pendingTzpDespawn.Remove(id);
                            RaptorPlugin.Log.LogWarning("[TZP] original inhalant " + id +
                                " remained held past native-drop grace; not forcibly despawned.");
                        }
                        else ConsumeTzp(id, false);
                    }
                }
            }

            if (_network != null && _network.IsServer && _pendingHumanPartDespawn.Count > 0)
            {
                foreach (ulong id in new List<ulong>(_pendingHumanPartDespawn.Keys))
                {
                    if (_pendingHumanPartDespawn.TryGetValue(id, out float deadline))
                    {
                        if (Time.time >= deadline)
                        {
                            _pendingHumanPartDespawn.Remove(id);
                            RaptorPlugin.Log.LogWarning("[HumanTaste] part " + id +
                                " still held past native-drop grace; not deleted.");
                        }
                        else ConsumeHumanPart(id, false);
                    }
                }
            }
            if (_network != null && _network.IsServer && _pendingMaskDespawn.Count > 0)
            {
                foreach (ulong id in new List<ulong>(_pendingMaskDespawn.Keys))
                {
                    if (_pendingMaskDespawn.TryGetValue(id, out float deadline))
                    {
                        if (Time.time > deadline)
                        {
                            _pendingMaskDespawn.Remove(id);
                            RaptorPlugin.Log.LogWarning("[MaskCorruption] mask " + id +
                                " still held past grace; not force-despawned.");
                        }
                        else ConsumeMask(id, false);
                    }
                }
            }
            if (_network != null && _network.IsServer && _pendingCandyDespawn.Count > 0)
            {
                foreach (ulong id in new List<ulong>(_pendingCandyDespawn.Keys))
                {
                    if (_pendingCandyDespawn.TryGetValue(id, out float deadline))
                    {
                        if (Time.time > deadline)
                        {
                            _pendingCandyDespawn.Remove(id);
                            RaptorPlugin.Log.LogWarning("[CandyRush] item " + id +
                                " still held after native-drop grace; no forced deletion.");
                        }
                        else ConsumeCandy(id, false);
                    }
                }
            }
            // Drop stale consumed entries whose item was destroyed elsewhere.
            foreach (ulong id in new List<ulong>(_consumedWeedKillers))
                if (Resolve(id) == null)
                { _consumedWeedKillers.Remove(id); _hidden.Remove(id); }
            foreach (ulong id in new List<ulong>(_consumedTzp))
                if (Resolve(id) == null)
                { _consumedTzp.Remove(id); _hidden.Remove(id); }
            foreach (ulong id in new List<ulong>(_consumedHumanParts))
                if (Resolve(id) == null) _consumedHumanParts.Remove(id);
            foreach (ulong id in new List<ulong>(_consumedMasks))
                if (Resolve(id) == null)
                { _consumedMasks.Remove(id); _hidden.Remove(id); }
            foreach (ulong id in new List<ulong>(_consumedChemicalJugs))
                if (Resolve(id) == null)
                { _consumedChemicalJugs.Remove(id); _hidden.Remove(id); }
            foreach (ulong id in new List<ulong>(_consumedCandy))
                if (Resolve(id) == null)
                { _consumedCandy.Remove(id); _hidden.Remove(id); }
            foreach (ulong id in new List<ulong>(_consumedPickles))
                if (Resolve(id) == null)
                { _consumedPickles.Remove(id); _hidden.Remove(id); }
            foreach (ulong id in new List<ulong>(_consumedJetpacks))
                if (Resolve(id) == null)
                { _consumedJetpacks.Remove(id); _hidden.Remove(id); }
            // Safety net for a visual whose snapshots stopped arriving. Past its deadline it ends,
            // and the original is restored only if the item never reached the roster.
            if (_feedVisual != null)
            {
                if (_stored.Contains(_feedVisual.ItemId) && _hidden.ContainsKey(_feedVisual.ItemId))
                    EndTongueItemVisual(restoreOriginal: false);
                else if (Time.time >= _feedVisualDeadline)
                    EndTongueItemVisual(
                        restoreOriginal: !_stored.Contains(_feedVisual.ItemId));
            }
            // Periodic roster resync from the server to remote clients.
            if (_network != null && _network.IsServer && _stored.Count > 0 &&
                Time.time >= _nextRosterSyncAt)
            {
                // Every 8 s while anything is stored, the server sends the full roster to each
                // client except id 0 and the owner, which authored it.
                _nextRosterSyncAt = Time.time + 8f;
                foreach (ulong client in _network.ConnectedClientsIds)
                    if (client != 0UL && client != AI.OwnerClientId)
                        Send(client, SyncOp, 0UL, Vector3.zero);
            }

            // Queued releases wait here until the item resolves and nobody holds it. Then each is
            // revealed at its saved position.
            foreach (var kv in new List<KeyValuePair<ulong, Vector3>>(_pendingReleases))
            {
                var item = Resolve(kv.Key);
                if (item != null && !item.isHeld && item.playerHeldBy == null)
                { _pendingReleases.Remove(kv.Key); Reveal(kv.Key, kv.Value); }
            }
        }

        /// <summary>
        /// Physically conceal without changing the item's inspectable state.
        /// </summary>
        void LateUpdate()
        {
            if (!_ready) return;
            // Keeps the original item suppressed while a feed visual is shown.
            _feedVisual?.SuppressOriginal();
            // LateUpdate runs after the frame's Update calls. It switches renderers, colliders,
            // physics and grabbing off again on every concealed item that is not currently held,
            // so a change made earlier in the frame does not bring the item back.
            foreach (var h in _hidden.Values)
            {
                var item = h.Item;
                if (item == null || item.isHeld || item.playerHeldBy != null ||
                    item.isHeldByEnemy) continue;
                for (int i = 0; i < h.Renderers.Length; i++)
                    if (h.Renderers[i] != null) h.Renderers[i].enabled = false;
                for (int i = 0; i < h.Colliders.Length; i++)
                    if (h.Colliders[i] != null) h.Colliders[i].enabled = false;
                if (h.Body != null)
                {
                    h.Body.isKinematic = true;
                    h.Body.useGravity = false;
                }
                item.grabbable = false;
            }
        }

        /// <summary>
        /// Returns null when networking is not listening or the id is not spawned. Otherwise it
        /// returns the GrabbableObject on the object, or failing that on a child. The consume
        /// methods repeat the same lookup inline.
        /// </summary>
        internal GrabbableObject Resolve(ulong id)
        {
            var manager = _network;
            if (manager == null || !manager.IsListening || manager.SpawnManager == null) return null;
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) || obj == null)
                return null;
            // Native scraps may carry GrabbableObject on a child.
            return obj.GetComponent<GrabbableObject>() ?? obj.GetComponentInChildren<GrabbableObject>();
        }

        /// <summary>
        /// Conceals an item once and records its prior state in _hidden. It does nothing for ids
        /// already concealed, unresolved ids or items still held; Tick retries skipped roster
        /// entries.
        /// </summary>
        void HideIfReady(ulong id)
        {
            if (_hidden.ContainsKey(id)) return;
            var item = Resolve(id);
            if (item == null || item.isHeld || item.isHeldByEnemy ||
                item.heldByPlayerOnServer || item.playerHeldBy != null) return;
            var h = new HiddenItem {
                Item = item,
                Renderers = item.GetComponentsInChildren<Renderer>(true),
                Colliders = item.GetComponentsInChildren<Collider>(true),
                Body = item.GetComponent<Rigidbody>(),
                Grabbable = item.grabbable
            };
            // When a feed visual for this id is active, its WasEnabled supplies each renderer's
            // recorded state. A Black Plush always records true, so it reappears visible.
            h.RendererEnabled = new bool[h.Renderers.Length];
            for (int i = 0; i < h.Renderers.Length; i++)
            {
                h.RendererEnabled[i] = item is RaptorBlackPlushItem ||
                    (_feedVisual != null && _feedVisual.ItemId == id
                        ? _feedVisual.WasEnabled(h.Renderers[i])
                        : h.Renderers[i].enabled);
                h.Renderers[i].enabled = false;
            }
            h.ColliderEnabled = new bool[h.Colliders.Length];
            for (int i = 0; i < h.Colliders.Length; i++)
            {
                h.ColliderEnabled[i] = item is RaptorBlackPlushItem ||
                    h.Colliders[i].enabled;
                h.Colliders[i].enabled = false;
            }
            // Velocity is cleared only on non-kinematic bodies. The body is then frozen, so the
            // hidden item neither falls nor gets pushed.
            if (h.Body != null)
            {
                h.Kinematic = h.Body.isKinematic;
                h.UseGravity = h.Body.useGravity;
                if (!h.Kinematic) h.Body.velocity = Vector3.zero;
                h.Body.isKinematic = true;
                h.Body.useGravity = false;
            }
            // Black Plush is restored as grabbable with normal physics.
            if (item is RaptorBlackPlushItem)
            {
                h.Grabbable = true;
                h.Kinematic = false;
                h.UseGravity = true;
            }
            item.grabbable = false;
            _hidden[id] = h;
        }

        /// <summary>
        /// Undoes HideIfReady at a new position. Without a concealment record, an unresolved item
        /// is queued in _pendingReleases, a held item is left alone, and a free item is placed and
        /// made grabbable. With a record, the saved renderer, collider, body and grabbable states
        /// are put back.
        /// </summary>
        void Reveal(ulong id, Vector3 pos)
        {
            // A matching feed visual is ended first, so it is not left running over an item that
            // is back in the world.
            if (_feedVisual != null && _feedVisual.ItemId == id) EndTongueItemVisual();
            HiddenItem h;
            if (!_hidden.TryGetValue(id, out h))
            {
                var item = Resolve(id);
                if (item == null) { _pendingReleases[id] = pos; return; }
                if (item.isHeld || item.playerHeldBy != null) return;
                PositionReleasedItem(item, pos);
                item.grabbable = true;
                if (_network != null && _network.IsServer &&
                    item is RaptorBlackPlushItem stockBlackPlush)
                    stockBlackPlush.SetContainedOnServer(false);
                return;
            }
            // The record is removed before the null check, so the record of a destroyed item is
            // discarded rather than kept.
            _hidden.Remove(id);
            var restored = h.Item;
            if (restored == null) return;
            PositionReleasedItem(restored, pos);
            for (int i = 0; i < h.Renderers.Length; i++)
                if (h.Renderers[i] != null) h.Renderers[i].enabled = h.RendererEnabled[i];
            for (int i = 0; i < h.Colliders.Length; i++)
                if (h.Colliders[i] != null) h.Colliders[i].enabled = h.ColliderEnabled[i];
            if (h.Body != null)
            {
                h.Body.isKinematic = h.Kinematic;
                h.Body.useGravity = h.UseGravity;
                if (!h.Kinematic) h.Body.velocity = Vector3.zero;
            }
            restored.grabbable = h.Grabbable;
            // Only the server clears the contained flag, which mirrors where it was set.
            if (_network != null && _network.IsServer &&
                restored is RaptorBlackPlushItem restoredBlackPlush)
                restoredBlackPlush.SetContainedOnServer(false);
        }

        /// <summary>
        /// Teleports the item, then seeds its fall. The start and target points are converted into
        /// the parent's local space, and setting fallTime to 0 and hasHitGround to false makes the
        /// item's own fall handling start again from those points.
        /// </summary>
        static void PositionReleasedItem(GrabbableObject item, Vector3 position)
        {
            item.transform.position = position;
            Vector3 floor = item.GetItemFloorPosition(position);
            var parent = item.transform.parent;
            // GrabbableObject expects its draw/fall coordinates to be local
            // to its parent.
            item.startFallingPosition = parent != null ? parent.InverseTransformPoint(position) : position;
            item.targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
            item.fallTime = 0f;
            item.hasHitGround = false;
        }

        /// <summary>
        /// Acts only if the egg was recorded as consumed. An egg that is now in the roster is not
        /// revealed.
        /// </summary>
        internal void RestoreRejectedSapsuckerEgg(ulong id)
        {
            if (!_consumedSapsuckerEggs.Remove(id)) return;
            if (!_stored.Contains(id)) Reveal(id, EjectPosition());
            RaptorPlugin.Log.LogWarning("[Sapsucker] server rejected incubation for egg=" + id +
                "; original egg restored, no duplicate.");
        }
        /// <summary>
        /// The server converts directly. A client sends ConvertZedDogOp to the server and waits for
        /// BlackPlushConvertedOp or BlackPlushRejectedOp.
        /// </summary>
        void RequestZedConversion(ulong sourceId)
        {
            if (_network == null || !_network.IsListening) return;
            if (_network.IsServer) ConvertZedOnServer(sourceId);
            else Send(0UL, ConvertZedDogOp, sourceId, Vector3.zero);
        }
        /// <summary>
        /// Adopts a replacement made by the server. It joins the roster and is concealed, and the
        /// source's concealment record is dropped because the source was despawned. On the path
        /// where the server is also the owner, the replacement is already stored and concealed, so
        /// those steps change nothing.
        /// </summary>
        void AcceptBlackPlushConversion(ulong sourceId, ulong replacementId)
        {
            if (replacementId == ulong.MaxValue) return;
            _stored.Add(replacementId);
            _hidden.Remove(sourceId);
            HideIfReady(replacementId);
            _nextRosterSyncAt = Time.time + 8f;
            // With a matching owner request, the conversion completes the gulp: satisfaction and
            // the feeder Hunt run only now. Without one, for example for a late joiner or a
            // repeated message, only the mapping is recorded.
            if (_pendingOwnerZed.TryGetValue(sourceId, out var request))
            {
                _pendingOwnerZed.Remove(sourceId);
                _convertedZedDogs[sourceId] = replacementId;
                if (AI.IsOwner)
                {
                    AI.SetSatisfiedRandom();
                    var feeder = AI.Stomach.FindPlayer(request.FeederId);
                    if (feeder != null) AI.TryStartOrRefreshHuntAfterFeeding(feeder);
                    RaptorPlugin.Log.LogInfo(
                        "[BlackPlush] COMMITTED Raptor=" + AI.NetworkObjectId +
                        " Zed Dog=" + sourceId + " -> " +
                        "blackraptorplush=" + replacementId + "; " +
                        "stored=" + _stored.Count + "; original permanently consumed; " +
                        "satisfaction/Hunt unchanged.");
                }
                return;
            }
            _convertedZedDogs[sourceId] = replacementId;
            RaptorPlugin.Log.LogInfo("[BlackPlush] synced replacement original=" + sourceId +
                " blackraptorplush=" + replacementId + "; stored=" + _stored.Count);
        }

        /// <summary>
        /// Returns the original Zed Dog at the eject position. It is ignored when no request for
        /// that id is pending, so a late or repeated rejection is harmless.
        /// </summary>
        void RejectOwnerZedConversion(ulong sourceId)
        {
            if (!_pendingOwnerZed.Remove(sourceId)) return;
            Reveal(sourceId, EjectPosition());
            RaptorPlugin.Log.LogWarning("[BlackPlush] original Zed Dog " + sourceId +
                " was retained; server rejected replacement, no custom item created.");
        }

        /// <summary>
        /// Server only. It clears the server's pending entry and informs the owner, directly when
        /// the server is the owner and by BlackPlushRejectedOp otherwise.
        /// </summary>
        void RejectZedConversion(ulong sourceId, string reason)
        {
            if (_network == null || !_network.IsServer) return;
            _pendingServerZed.Remove(sourceId);
            if (AI.IsOwner) RejectOwnerZedConversion(sourceId);
            else Send(AI.OwnerClientId, BlackPlushRejectedOp, sourceId, Vector3.zero);
            RaptorPlugin.Log.LogWarning("[BlackPlush] conversion " + sourceId + " rejected: " +
                reason + "; no original deleted.");
        }

        /// <summary>
        /// Converts a Zed Dog into a Black Plush on the server. Conditions that may clear up open
        /// one retry window of NativeDropGraceSeconds: the source is not spawned, is still held, or
        /// has no recent contact. Conditions that will not clear up reject at once: wrong item,
        /// dead, too far, roster full or no prefab. With allowRetry false, as Tick calls it, no new
        /// window is opened.
        /// </summary>
        void ConvertZedOnServer(ulong sourceId, bool allowRetry = true)
        {
            if (_network == null || !_network.IsServer || !_network.IsListening) return;
            if (_convertedZedDogs.TryGetValue(sourceId, out ulong alreadyReplacement))
            {
                // The owner already adopted this completed replacement. Never
                // replace twice; only retransmit for a remote client which may
                // have missed the message at the moment of commit.
                if (!AI.IsOwner) SendBlackPlushConverted(AI.OwnerClientId, sourceId, alreadyReplacement);
                return;
            }
            if (_network.SpawnManager == null ||
                !_network.SpawnManager.SpawnedObjects.TryGetValue(sourceId, out var sourceObject) ||
                sourceObject == null || !sourceObject.IsSpawned)
            {
                // A first failure opens a 10 s window. A later call past that window rejects the
                // request.
                if (allowRetry && !_pendingServerZed.ContainsKey(sourceId))
                    _pendingServerZed[sourceId] = Time.time + NativeDropGraceSeconds;
                // Retain the request until its deadline; the original is still untouched.
                else if (_pendingServerZed.ContainsKey(sourceId) &&
                         Time.time >= _pendingServerZed[sourceId])
                    RejectZedConversion(sourceId, "original network object not spawned");
                return;
            }
            // Looks on the object first and then its children, as Resolve does.
            var source = sourceObject.GetComponent<GrabbableObject>() ??
                sourceObject.GetComponentInChildren<GrabbableObject>();
            bool zedDog = RaptorBlackPlushRules.IsZedDog(source?.itemProperties?.itemName);
            if (!zedDog || source == null)
            {
                RejectZedConversion(sourceId, "item is not a native Zed Dog"); return;
            }
            bool inNativeLifecycle = source.isHeld || source.playerHeldBy != null ||
                source.isHeldByEnemy || source.heldByPlayerOnServer;
            // Still held means the native drop is in progress. The call waits, and with allowRetry
            // false it leaves the decision to Tick's deadline.
            if (inNativeLifecycle)
            {
                // Native drop may not have completed yet. The client keeps the
                // original until the server confirms.
                if (allowRetry && !_pendingServerZed.ContainsKey(sourceId))
                    _pendingServerZed[sourceId] = Time.time + NativeDropGraceSeconds;
                return;
            }
            // Require recent tongue contact with this same item.
            if (!_recentTongueItemContacts.TryGetValue(sourceId, out float lastContact) ||
                Time.time > lastContact)
            {
                if (allowRetry && !_pendingServerZed.ContainsKey(sourceId))
                    _pendingServerZed[sourceId] = Time.time + NativeDropGraceSeconds;
                return;
            }

            bool alive = !AI.isEnemyDead;
            // The source must be within 35 units of the AI transform.
            if (!RaptorBlackPlushRules.CanConvert(
                    zedDog, sourceObject.IsSpawned, inNativeLifecycle, alive,
                    Vector3.Distance(source.transform.position, AI.transform.position) <=
                        35f, _stored.Count, MaxStoredItems))
            { RejectZedConversion(sourceId, "raptor dead, source too far, or inventory full"); return; }
            if (RaptorBlackPlushFactory.Prefab == null || RaptorBlackPlushFactory.Definition == null)
            { RejectZedConversion(sourceId, "custom scrap prefab unavailable"); return; }

            NetworkObject replacementNetwork = null;
            GameObject instance = null;
            ulong replacementId = ulong.MaxValue;
            bool committed = false;
            // Steps inside the try run in order: spawn the replacement, roll its value, add it to
            // the roster, and only then despawn the source and set committed. Anything that throws
            // before committed is rolled back below. After it, the source is gone, so a failure is
            // only logged.
            try
            {
                instance = UnityEngine.Object.Instantiate(
                    RaptorBlackPlushFactory.Prefab, source.transform.position, Quaternion.identity);
                replacementNetwork = instance.GetComponent<NetworkObject>();
                var item = instance.GetComponent<RaptorBlackPlushItem>();
                if (replacementNetwork == null || item == null) throw new InvalidOperationException("registered prefab is incomplete");
                item.itemProperties = RaptorBlackPlushFactory.Definition;
                item.PrepareContainedBeforeSpawn();
                replacementNetwork.Spawn();
                if (!replacementNetwork.IsSpawned) throw new InvalidOperationException("NGO rejected spawned Black Plush");
                // Unity's integer Random.Range excludes its upper bound, hence the +1 so that
                // MaxScrapValue can be rolled.
                int value = UnityEngine.Random.Range(RaptorBlackPlushFactory.MinScrapValue, RaptorBlackPlushFactory.MaxScrapValue + 1);
                item.AuthoredScrapValue.Value = value; item.SetScrapValue(value);
                replacementId = replacementNetwork.NetworkObjectId;
                if (!_stored.Add(replacementId)) throw new InvalidOperationException("replacement already in stomach roster");
                HideIfReady(replacementId); _convertedZedDogs[sourceId] = replacementId;
                _pendingServerZed.Remove(sourceId);
                // Despawn(true) also destroys the original GameObject, so from this point the
                // conversion cannot be undone.
                sourceObject.Despawn(true); committed = true;
                _recentTongueItemContacts.Remove(sourceId);
                _hidden.Remove(sourceId);
                // When the server is the owner it adopts the replacement itself. Every client
                // other than the server receives BlackPlushConvertedOp.
                if (AI.IsOwner) AcceptBlackPlushConversion(sourceId, replacementId);
                foreach (ulong client in _network.ConnectedClientsIds)
                    if (client != NetworkManager.ServerClientId)
                        SendBlackPlushConverted(client, sourceId, replacementId);
                _nextRosterSyncAt = Time.time + 8f;
                RaptorPlugin.Log.LogInfo(
                    "[BlackPlush] server created blackraptorplush" +
                    "=" + replacementId +
                    " from Zed Dog=" + sourceId + " rolledValue=" + value +
                    "; original permanently despawned.");
            }
            catch (Exception ex)
            {
                if (committed)
                {
                    RaptorPlugin.Log.LogWarning(
                        "[BlackPlush] conversion committed, but notifying one or more clients failed: " +
                        RaptorPrivacy.Error(ex));
                    return;
                }
                // Rollback mirrors the commit steps. The roster entry and mapping are removed,
                // then the replacement is despawned if it was spawned, or destroyed if it was only
                // instantiated. The original is never touched.
                if (replacementId != ulong.MaxValue) { _stored.Remove(replacementId); _convertedZedDogs.Remove(sourceId); _hidden.Remove(replacementId); }
                if (replacementNetwork != null && replacementNetwork.IsSpawned) replacementNetwork.Despawn();
                else if (instance != null) UnityEngine.Object.Destroy(instance);
                else if (replacementNetwork != null) UnityEngine.Object.Destroy(replacementNetwork.gameObject);
                RejectZedConversion(sourceId, "replacement spawn failed: " + RaptorPrivacy.Error(ex));
            }
        }

        /// <summary>
        /// Despawns a consumed Pill bottle with the server deciding. The server drops the request
        /// when the id is gone, is not a Pill bottle, or lies more than 35 units away. If the
        /// bottle is still held it waits, opening a 10 s window only when allowRetry is true.
        /// Otherwise it despawns and destroys the object.
        /// </summary>
        void ConsumePill(ulong id, bool allowRetry = true)
        {
            if (_network == null || !_network.IsListening) return;
            // A client only forwards the request, and the server performs the despawn.
            if (!_network.IsServer) { Send(NetworkManager.ServerClientId, ConsumePillOp, id, Vector3.zero); return; }
            if (_network.SpawnManager == null || !_network.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) || obj == null || !obj.IsSpawned)
            { _pendingPillDespawn.Remove(id); return; }
            var item = obj.GetComponent<GrabbableObject>() ?? obj.GetComponentInChildren<GrabbableObject>();
            if (item == null || !RaptorPillTailRules.IsPillBottle(item.itemProperties?.itemName) ||
                Vector3.Distance(item.transform.position, AI.transform.position) > 35f)
            { _pendingPillDespawn.Remove(id); return; }
            if (item.isHeld || item.isHeldByEnemy || item.heldByPlayerOnServer || item.playerHeldBy != null)
            { if (allowRetry) _pendingPillDespawn[id] = Time.time + NativeDropGraceSeconds; return; }
            _pendingPillDespawn.Remove(id); obj.Despawn(true);
            RaptorPlugin.Log.LogInfo("[PillTail] server consumed original Pill bottle id=" + id);
        }
        /// <summary>
        /// Follows the same server flow as ConsumePill without the distance check. The request is
        /// forwarded from clients and dropped when the id is gone or is no longer a Pickles jar.
        /// The server waits while the jar is held and then despawns it.
        /// </summary>
        void ConsumePickles(ulong id, bool allowRetry = true)
        {
            if (_network == null || !_network.IsListening) return;
            if (!_network.IsServer) { Send(NetworkManager.ServerClientId, ConsumePicklesOp, id, Vector3.zero); return; }
            if (_network.SpawnManager == null ||
                !_network.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) || obj == null)
            {
                _pendingPickleDespawn.Remove(id);
                return;
            }
            // Native scraps may carry GrabbableObject on a child.
            var item = obj.GetComponent<GrabbableObject>() ??
                obj.GetComponentInChildren<GrabbableObject>();
            if (item == null || !RaptorContainedItemRules.IsPickles(item.itemProperties?.itemName))
            {
                _pendingPickleDespawn.Remove(id);
                return;
            }
            if (item.isHeld || item.playerHeldBy != null || item.isHeldByEnemy || item.heldByPlayerOnServer)
            {
                // The native drop may still be in progress; retry until the
                // exact item is free.
                if (allowRetry) { _pendingPickleDespawn[id] = Time.time + NativeDropGraceSeconds;
                    RaptorPlugin.Log.LogInfo("[Pickles] server waiting for native drop of jar " + id + " before despawn."); }
                return;
            }
            _pendingPickleDespawn.Remove(id);
            obj.Despawn(true);
            RaptorPlugin.Log.LogInfo("[Pickles] server permanently despawned consumed jar id=" + id);
        }

        /// <summary>
        /// Validates by the JetpackItem component rather than by name. Otherwise it follows the
        /// same flow: forward, validate, wait while held, despawn.
        /// </summary>
        void ConsumeJetpack(ulong id, bool allowRetry = true)
        {
            if (_network == null || !_network.IsListening) return;
            if (!_network.IsServer) { Send(NetworkManager.ServerClientId, ConsumeJetpackOp, id, Vector3.zero); return; }
            if (_network.SpawnManager == null || !_network.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) || obj == null)
            { _pendingJetpackDespawn.Remove(id); return; }
            var item = obj.GetComponent<JetpackItem>() ?? obj.GetComponentInChildren<JetpackItem>();
            if (item == null) { _pendingJetpackDespawn.Remove(id); return; }
            if (item.isHeld || item.playerHeldBy != null || item.isHeldByEnemy || item.heldByPlayerOnServer)
            { if (allowRetry) { _pendingJetpackDespawn[id] = Time.time + NativeDropGraceSeconds; RaptorPlugin.Log.LogInfo("[JetpackFlight] server waiting for native drop of consumed jetpack " + id + "."); } return; }
            _pendingJetpackDespawn.Remove(id);
            obj.Despawn(true);
            RaptorPlugin.Log.LogInfo("[JetpackFlight] original jetpack " + id + " permanently despawned on server.");
        }
        /// <summary>
        /// Uses the same flow with the IsCandyRushConsumable name rule. The waiting message is
        /// logged only when a window opens, because Tick's retries pass allowRetry false.
        /// </summary>
        void ConsumeCandy(ulong id, bool allowRetry = true)
        {
            if (_network == null || !_network.IsListening) return;
            if (!_network.IsServer)
            {
                Send(NetworkManager.ServerClientId, ConsumeCandyOp, id, Vector3.zero);
                return;
            }
            if (_network.SpawnManager == null ||
                !_network.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) ||
                obj == null)
            {
                _pendingCandyDespawn.Remove(id);
                return;
            }
            var item = obj.GetComponent<GrabbableObject>() ??
                obj.GetComponentInChildren<GrabbableObject>();
            if (item == null || !RaptorContainedItemRules.IsCandyRushConsumable(item.itemProperties?.itemName))
            {
                _pendingCandyDespawn.Remove(id);
                return;
            }
            if (item.isHeld || item.playerHeldBy != null || item.isHeldByEnemy ||
                item.heldByPlayerOnServer)
            {
                if (allowRetry)
                {
                    _pendingCandyDespawn[id] = Time.time + NativeDropGraceSeconds;
                    RaptorPlugin.Log.LogInfo("[CandyRush] waiting for native drop of " + id +
                        " before permanent despawn.");
                }
                return;
            }
            _pendingCandyDespawn.Remove(id);
            obj.Despawn(true);
            RaptorPlugin.Log.LogInfo("[CandyRush] permanently despawned consumed item " + id + ".");
        }

        /// <summary>
        /// Unlike the other consume methods, this one applies its effect on the server. After
        /// validating the spray component, it cures living captives once per bottle id, then waits
        /// for the drop or performs the despawn.
        /// </summary>
        void ConsumeWeedKiller(ulong id, bool allowRetry = true)
        {
            if (_network == null || !_network.IsListening) return;
            if (!_network.IsServer)
            {
                Send(NetworkManager.ServerClientId, ConsumeWeedKillerOp, id, Vector3.zero);
                return;
            }
            if (_network.SpawnManager == null ||
                !_network.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) ||
                obj == null)
            {
                _pendingWeedKillerDespawn.Remove(id);
                return;
            }
            var spray = obj.GetComponent<SprayPaintItem>() ??
                obj.GetComponentInChildren<SprayPaintItem>();
            if (spray == null || !RaptorWeedKillerRules.IsNativeBottle(
                true, spray.isWeedKillerSprayBottle))
            {
                _pendingWeedKillerDespawn.Remove(id);
                RaptorPlugin.Log.LogWarning("[WeedKiller] rejected consumption of non-Weed-Killer item " + id + ".");
                return;
            }

            // Cure belongs to the already validated original item, not to an
            // inventory store. Add the ID before any despawn retry so a late
            // retry can never cure twice.
            if (_weedKillerCuresApplied.Add(id))
            {
                int cured = AI.CadaverContainment?.CureLivingCaptivesFromWeedKiller() ?? 0;
                RaptorPlugin.Log.LogInfo("[WeedKiller] server cured " + cured +
                    " living infected captive(s) in Raptor=" + AI.NetworkObjectId +
                    "; original bottle=" + id + ".");
            }
            if (spray.isHeld || spray.playerHeldBy != null || spray.isHeldByEnemy ||
                spray.heldByPlayerOnServer)
            {
                if (allowRetry) _pendingWeedKillerDespawn[id] = Time.time + NativeDropGraceSeconds;
                return;
            }
            _pendingWeedKillerDespawn.Remove(id);
            obj.Despawn(true);
            RaptorPlugin.Log.LogInfo(
                "[WeedKiller] server permanently despawned original bottle id=" + id + ".");
        }

        /// <summary>
        /// Follows the same flow as the other consume methods: forward from clients, validate by
        /// name, wait while held, despawn.
        /// </summary>
        void ConsumeChemicalJug(ulong id, bool allowRetry = true)
        {
            if (_network == null || !_network.IsListening) return;
            if (!_network.IsServer) { Send(NetworkManager.ServerClientId, ConsumeChemicalJugOp, id, Vector3.zero); return; }
            if (_network.SpawnManager == null || !_network.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) || obj == null)
            { _pendingChemicalDespawn.Remove(id); return; }
            var item = obj.GetComponent<GrabbableObject>() ?? obj.GetComponentInChildren<GrabbableObject>();
            if (item == null || !RaptorContainedItemRules.IsChemicalJug(item.itemProperties?.itemName))
            { _pendingChemicalDespawn.Remove(id); return; }
            if (item.isHeld || item.playerHeldBy != null || item.isHeldByEnemy || item.heldByPlayerOnServer)
            { if (allowRetry) { _pendingChemicalDespawn[id] = Time.time + NativeDropGraceSeconds; RaptorPlugin.Log.LogInfo("[ChemicalJug] awaiting native drop of jug " + id + " before despawn."); } return; }
            _pendingChemicalDespawn.Remove(id); obj.Despawn(true);
            RaptorPlugin.Log.LogInfo("[ChemicalJug] server permanently despawned original jug id=" + id + ".");
        }

        /// <summary>
        /// Looks the item up through Resolve instead of SpawnedObjects. An unresolved item, or one
        /// whose name no longer matches, only drops the pending entry.
        /// </summary>
        void ConsumeHumanPart(ulong id, bool allowRetry = true)
        {
            if (_network == null || !_network.IsListening) return;
            if (!_network.IsServer) { Send(NetworkManager.ServerClientId, ConsumeHumanPartOp, id, Vector3.zero); return; }
            var item = Resolve(id);
            if (item == null || !RaptorContainedItemRules.IsHumanTasteConsumable(item.itemProperties?.itemName))
            { _pendingHumanPartDespawn.Remove(id); return; }
            if (item.isHeld || item.isHeldByEnemy || item.heldByPlayerOnServer || item.playerHeldBy != null)
            { if (allowRetry) _pendingHumanPartDespawn[id] = Time.time + NativeDropGraceSeconds; return; }
            _pendingHumanPartDespawn.Remove(id);
            // Despawns through the item's NetworkObject, which in Netcode for GameObjects can sit
            // on a parent of the component.
            item.NetworkObject?.Despawn(true);
            RaptorPlugin.Log.LogInfo("[HumanTaste] server permanently despawned original part id=" + id + ".");
        }

        /// <summary>
        /// Validates by the TetraChemicalItem component. A mismatch is logged and the request
        /// dropped.
        /// </summary>
        void ConsumeTzp(ulong id, bool allowRetry = true)
        {
            if (_network == null || !_network.IsListening) return;
            if (!_network.IsServer) { Send(NetworkManager.ServerClientId, ConsumeTzpOp, id, Vector3.zero); return; }
            if (_network.SpawnManager == null ||
                !_network.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) || obj == null)
            { _pendingTzpDespawn.Remove(id); return; }
            var item = obj.GetComponent<TetraChemicalItem>() ?? obj.GetComponentInChildren<TetraChemicalItem>();
            if (item == null)
            {
                _pendingTzpDespawn.Remove(id);
                RaptorPlugin.Log.LogWarning("[TZP] refused consumption of non-TetraChemicalItem id=" + id + ".");
                return;
            }
            if (item.isHeld || item.playerHeldBy != null || item.isHeldByEnemy ||
                item.heldByPlayerOnServer)
            {
                // The native drop may still be completing; retry briefly, then
                // permanently despawn only this original item.
                if (allowRetry) _pendingTzpDespawn[id] = Time.time + NativeDropGraceSeconds;
                return;
            }
            _pendingTzpDespawn.Remove(id);
            obj.Despawn(true);
            RaptorPlugin.Log.LogInfo("[TZP] server permanently despawned original native inhalant id=" + id + ".");
        }

        /// <summary>
        /// Requires a HauntedMaskItem whose mask type passes IsNativeMaskType and whose mimicEnemy
        /// is set. The mask is registered with MaskCorruption just before the despawn, so
        /// registration happens only for a mask that is actually removed.
        /// </summary>
        void ConsumeMask(ulong id, bool allowRetry = true)
        {
            if (_network == null || !_network.IsListening) return;
            if (!_network.IsServer)
            {
                Send(NetworkManager.ServerClientId, ConsumeMaskOp, id, Vector3.zero); return;
            }
            if (_network.SpawnManager == null ||
                !_network.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) || obj == null)
            { _pendingMaskDespawn.Remove(id); return; }
            var mask = obj.GetComponent<HauntedMaskItem>() ?? obj.GetComponentInChildren<HauntedMaskItem>();
            if (mask == null || !RaptorMaskRules.IsNativeMaskType(mask.maskTypeId) ||
                mask.mimicEnemy == null)
            { _pendingMaskDespawn.Remove(id); return; }
            if (mask.isHeld || mask.playerHeldBy != null || mask.isHeldByEnemy || mask.heldByPlayerOnServer)
            { if (allowRetry) _pendingMaskDespawn[id] = Time.time + NativeDropGraceSeconds; return; }
            AI.MaskCorruption?.RegisterServerConsumedMask(id, mask);
            _pendingMaskDespawn.Remove(id); obj.Despawn(true);
            RaptorPlugin.Log.LogInfo("[MaskCorruption] server permanently despawned native mask=" + id + ".");
        }
        /// <summary>
        /// Three units ahead of the AI transform and 1.2 up. Used wherever no other release point
        /// is given.
        /// </summary>
        Vector3 EjectPosition()
        {
            return AI.transform.position + AI.transform.forward * 3f + Vector3.up * 1.2f;
        }

        /// <summary>
        /// A client sends to the server, which relays the message in Receive. The server sends to
        /// each client except itself and the owner, which made the change.
        /// </summary>
        void Broadcast(byte op, ulong id, Vector3 position)
        {
            if (_network == null || !_network.IsListening) return;
            if (!_network.IsServer) { Send(NetworkManager.ServerClientId, op, id, position); return; }
            foreach (ulong client in _network.ConnectedClientsIds)
                if (client != NetworkManager.ServerClientId && client != AI.OwnerClientId)
                    Send(client, op, id, position);
        }

        /// <summary>
        /// Builds the payload with BinaryWriter, then copies it byte by byte into an exactly sized
        /// FastBufferWriter and sends it reliably on this instance's channel. The writer leaves the
        /// MemoryStream open, so its length and bytes can still be read after the writer is
        /// disposed and flushed.
        /// </summary>
        void Send(ulong client, byte op, ulong id, Vector3 position)
        {
            if (_network == null || !_network.IsListening) return;
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms, Encoding.UTF8, true))
                {
                    bw.Write(WireVersion); bw.Write(op);
                    // SyncOp ignores id and position. It writes a count byte and then every roster
                    // id, so a roster of n items takes 3 + 8n bytes; two ids give 19. An op not
                    // listed below writes only the two header bytes.
                    if (op == SyncOp)
                    {
                        bw.Write((byte)Math.Min(_stored.Count, MaxStoredItems));
                        foreach (ulong stored in _stored) bw.Write(stored);
                    }
                    else if (op == StoreOp || op == ReleaseOp || op == ConsumePicklesOp ||
                        op == ConsumeJetpackOp || op == ConsumeCandyOp || op == ConsumeChemicalJugOp ||
                        op == ConsumeMaskOp || op == ConsumeHumanPartOp || op == ConsumeTzpOp ||
                        op == ConsumeWeedKillerOp || op == ConsumePillOp || op == ConvertZedDogOp ||
                        op == BlackPlushRejectedOp)
                    {
                        bw.Write(id);
                        // ReleaseOp appends x, y and z as 4-byte floats, for 2 + 8 + 12 = 22 bytes
                        // in all.
                        if (op == ReleaseOp) { bw.Write(position.x); bw.Write(position.y); bw.Write(position.z); }
                    }
                }
                using (var writer = new FastBufferWriter((int)ms.Length, Allocator.Temp))
                {
                    foreach (byte b in ms.ToArray()) writer.WriteByteSafe(b);
                    _network.CustomMessagingManager.SendNamedMessage(_channel, client, writer, NetworkDelivery.Reliable);
                }
            }
        }

        /// <summary>
        /// Writes directly into an 18-byte buffer: version, op, source id and replacement id. This
        /// matches the len == 18 check in Receive.
        /// </summary>
        void SendBlackPlushConverted(ulong client, ulong sourceId, ulong replacementId)
        {
            if (_network == null || !_network.IsListening) return;
            using (var writer = new FastBufferWriter(18, Allocator.Temp))
            {
                writer.WriteByteSafe(WireVersion); writer.WriteByteSafe(BlackPlushConvertedOp);
                foreach (byte b in BitConverter.GetBytes(sourceId)) writer.WriteByteSafe(b);
                foreach (byte b in BitConverter.GetBytes(replacementId)) writer.WriteByteSafe(b);
                _network.CustomMessagingManager.SendNamedMessage(_channel, client, writer, NetworkDelivery.Reliable);
            }
        }

        /// <summary>
        /// Guards release positions read from the network against NaN and infinity.
        /// </summary>
        static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);

        /// <summary>
        /// Handles every message on this channel. Length is checked first and must be 2 to 515
        /// bytes. Then the sender is checked: the server accepts only the remote owner, and a
        /// client accepts only the server. Each op also requires its exact length and the right
        /// side, and anything else is ignored. On the server, accepted store and release messages
        /// are relayed to the other clients.
        /// </summary>
        void Receive(ulong sender, FastBufferReader reader)
        {
            int len = reader.Length - reader.Position;
            if (!_ready || _network == null || !_network.IsListening || len < 2 || len > 3 + MaxStoredItems * 8) return;
            if (_network.IsServer)
            {
                // State messages are owner-to-server only.
                if (sender != AI.OwnerClientId || AI.IsOwner) return;
            }
            else if (sender != NetworkManager.ServerClientId) return;
            try
            {
                var bytes = new byte[len];
                // The message is copied out in full so BinaryReader can parse it, and so the relay
                // below can reread raw bytes at fixed offsets.
                for (int i = 0; i < len; i++) reader.ReadByteSafe(out bytes[i]);
                using (var br = new BinaryReader(new MemoryStream(bytes, false)))
                {
                    if (br.ReadByte() != WireVersion) return;
                    byte op = br.ReadByte();
                    // Conversion results only come from the server, so the server ignores these
                    // ops.
                    if (op == BlackPlushConvertedOp && len == 18 && !_network.IsServer)
                    {
                        ulong sourceId = br.ReadUInt64(), replacementId = br.ReadUInt64();
                        AcceptBlackPlushConversion(sourceId, replacementId);
                        return;
                    }
                    if (op == BlackPlushRejectedOp && len == 10 && !_network.IsServer)
                    {
                        ulong rejectedId = br.ReadUInt64();
                        RejectOwnerZedConversion(rejectedId);
                        return;
                    }
                    // Zed requests are honoured only on the server. The sender check above has
                    // already limited them to the owner.
                    if (op == ConvertZedDogOp && len == 10 && _network.IsServer)
                    {
                        ulong sourceId = br.ReadUInt64();
                        ConvertZedOnServer(sourceId);
                        return;
                    }
                    // The sender has already been validated above.
                    if (op == StoreOp && len == 10)
                    {
                        ulong id = br.ReadUInt64();
                        // The roster cap also applies on the receiving side, so a store beyond 64
                        // entries is dropped.
                        if (id == ulong.MaxValue || _stored.Count >= MaxStoredItems) return;
                        _stored.Add(id);
                        HideIfReady(id);
                        if (_network.IsServer && Resolve(id) is RaptorBlackPlushItem stockBlackPlush)
                            stockBlackPlush.SetContainedOnServer(true);
                        var storedItem = Resolve(id);
                        if (storedItem != null) AI.ShotgunAttack?.Stored(storedItem);
                        _nextRosterSyncAt = Time.time + 8f;
                    }
                    else if (op == ReleaseOp && len == 22)
                    {
                        ulong id = br.ReadUInt64();
                        // Reads the three floats that Send wrote after the id.
                        Vector3 p = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        // An item that is not yet present is revealed once it resolves.
                        if (id == ulong.MaxValue || !Finite(p.x) || !Finite(p.y) || !Finite(p.z)) return;
                        _stored.Remove(id); AI.ShotgunAttack?.Released(id); Reveal(id, p);
                    }
                    else if (op == ConsumePillOp && len == 10 && _network.IsServer)
                    {
                        // Each consume op calls the same server method the owner would call
                        // locally, with allowRetry true.
                        ulong id = br.ReadUInt64(); ConsumePill(id, true); return;
                    }
                    else if (op == ConsumePicklesOp && len == 10 && _network.IsServer)
                    {
                        ulong id = br.ReadUInt64();
                        ConsumePickles(id, true);
                        return;
                    }
                    else if (op == ConsumeJetpackOp && len == 10 && _network.IsServer)
                    {
                        ulong id = br.ReadUInt64(); ConsumeJetpack(id, true); return;
                    }
                    else if (op == ConsumeCandyOp && len == 10 && _network.IsServer)
                    {
                        ulong id = br.ReadUInt64();
                        ConsumeCandy(id, true);
                        return;
                    }
                    else if (op == ConsumeHumanPartOp && len == 10 && _network.IsServer)
                    {
                        ulong id = br.ReadUInt64(); ConsumeHumanPart(id, true); return;
                    }
                    else if (op == ConsumeTzpOp && len == 10 && _network.IsServer)
                    {
                        ulong id = br.ReadUInt64();
                        ConsumeTzp(id, true);
                        return;
                    }
                    else if (op == ConsumeMaskOp && len == 10 && _network.IsServer)
                    {
                        ulong id = br.ReadUInt64();
                        ConsumeMask(id, true);
                        return;
                    }
                    else if (op == ConsumeWeedKillerOp && len == 10 && _network.IsServer)
                    {
                        ulong id = br.ReadUInt64();
                        ConsumeWeedKiller(id, true);
                        return;
                    }
                    else if (op == ConsumeChemicalJugOp && len == 10 && _network.IsServer)
                    { ulong id = br.ReadUInt64(); ConsumeChemicalJug(id, true); return; }
                    else if (op == SyncOp && !_network.IsServer && len >= 3)
                    {
                        // A roster sync replaces the client's whole roster. Ids missing from the
                        // new list are revealed at the eject position. The new set is then copied
                        // in, and Tick runs at once so new entries are concealed.
                        int count = br.ReadByte();
                        // Enforce the stomach cap.
                        if (count > MaxStoredItems || len != 3 + count * 8) return;
                        // For example, count 2 needs len 3 + 16 = 19. Any mismatch discards the
                        // whole message before the roster is touched.
                        var next = new HashSet<ulong>();
                        for (int i = 0; i < count; i++)
                        {
                            ulong id = br.ReadUInt64();
                            // A sentinel id aborts the sync while the new set is still separate,
                            // so a bad message is never applied halfway.
                            if (id == ulong.MaxValue) return;
                            next.Add(id);
                        }
                        foreach (ulong removed in new List<ulong>(_stored))
                            if (!next.Contains(removed))
                            {
                                AI.ShotgunAttack?.Released(removed);
                                Reveal(removed, EjectPosition());
                            }
                        _stored.Clear(); foreach (ulong id in next) _stored.Add(id);
                        Tick();
                    }
                    else return;
                    // When relaying, the id is reread from byte offset 2 and a release position
                    // from offsets 10, 14 and 18, right after the id.
                    if (_network.IsServer)
                        foreach (ulong client in _network.ConnectedClientsIds)
                            if (client != NetworkManager.ServerClientId && client != sender)
                                Send(client, op, op == SyncOp ? 0UL : BitConverter.ToUInt64(bytes, 2),
                                    op == ReleaseOp ? new Vector3(BitConverter.ToSingle(bytes, 10),
                                        BitConverter.ToSingle(bytes, 14), BitConverter.ToSingle(bytes, 18)) : Vector3.zero);
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is OverflowException) { RaptorPlugin.Log.LogWarning("[ItemFeeding] ignored truncated item-sync message."); }
        }

        /// <summary>
        /// Server only. A newly connected client other than the owner receives the current roster.
        /// Every new client, the owner included, receives each conversion mapping whose replacement
        /// is still stored, so it can link each converted Zed Dog to its Black Plush.
        /// </summary>
        void Connected(ulong client)
        {
            if (!_ready || _network == null || !_network.IsServer ||
                client == NetworkManager.ServerClientId) return;
            if (client != AI.OwnerClientId) Send(client, SyncOp, 0UL, Vector3.zero);
            foreach (var converted in _convertedZedDogs)
                if (_stored.Contains(converted.Value))
                    SendBlackPlushConverted(client, converted.Key, converted.Value);
        }

        /// <summary>
        /// Removes the networking hooks, restores the feed visual and every concealed item at the
        /// eject position, then clears all state and marks the component not ready. Reveal still
        /// needs _network to resolve items, so it runs before _network is cleared. Initialize must
        /// run again before the component does anything further.
        /// </summary>
        void OnDisable()
        {
            if (_network != null)
            {
                _network.OnClientConnectedCallback -= Connected;
                _network.CustomMessagingManager?.UnregisterNamedMessageHandler(_channel);
            }
            EndTongueItemVisual();
            // Restore concealed items; original item objects persist.
            foreach (ulong id in new List<ulong>(_hidden.Keys)) Reveal(id, EjectPosition());
            _stored.Clear(); _hidden.Clear(); _pendingReleases.Clear(); _consumedPickles.Clear();
            _pendingPickleDespawn.Clear(); _pendingPillDespawn.Clear(); _consumedPills.Clear();
            _pendingOwnerZed.Clear(); _pendingServerZed.Clear(); _convertedZedDogs.Clear();
            _recentTongueItemContacts.Clear();
            _pendingCandyDespawn.Clear(); _pendingChemicalDespawn.Clear();
            _consumedChemicalJugs.Clear(); _pendingMaskDespawn.Clear(); _consumedMasks.Clear();
            _pendingHumanPartDespawn.Clear(); _consumedHumanParts.Clear();
            _pendingWeedKillerDespawn.Clear(); _consumedWeedKillers.Clear();
            _weedKillerCuresApplied.Clear();
            _pendingTzpDespawn.Clear(); _consumedTzp.Clear();
            _consumedCandy.Clear(); _consumedSapsuckerEggs.Clear(); _ready = false; _network = null;
        }
    }
}
