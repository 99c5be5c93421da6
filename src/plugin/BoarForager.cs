/*
 * Lets a creature periodically dig up an item from the ground beneath it, driven from Update on
 * whichever peer owns its network object. Update passes through a chain of gates (mod switch,
 * ownership, health, rider, taming, age, AI state, hunger), then a local retry timer, then a
 * next-forage time stored in the network object's data. When that time has passed and the ground
 * and nearby-item checks succeed, it reschedules, rolls the prefab and quantity, and starts
 * ForageRoutine. ForageRoutine pauses the AI, plays staged dig effects, rechecks conditions
 * between stages and spawns the items. The m_isForaging flag blocks overlapping routines, and
 * CleanupForage resets it together with the AI pause and the animation trigger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TruffleBoars
{
    public class BoarForager : MonoBehaviour
    {
        /// <summary>
        /// Cached components, filled by EnsureComponents. Any of them may stay null if the object
        /// lacks that component, so every use checks for null first.
        /// </summary>
        private Character m_character;
        private MonsterAI m_monsterAi;
        private Tameable m_tameable;
        private ZNetView m_nview;
        private ZSyncAnimation m_animator;
        /// <summary>
        /// Seconds left before Update may test the ground and nearby items again. It only counts
        /// down on frames that get past all earlier gates.
        /// </summary>
        private float m_retryTimer;
        /// <summary>
        /// Set from the start of ForageRoutine until it finishes or CleanupForage runs, so Update
        /// never starts a second routine on top of a running one.
        /// </summary>
        private bool m_isForaging;

        /// <summary>
        /// Shared by all instances and read only up to the count a query returns. An overlap query
        /// fills at most 64 slots, so a very crowded spot can be undercounted.
        /// </summary>
        private static readonly Collider[] s_itemScanBuffer = new Collider[64];
        /// <summary>
        /// Holds at most 8 hits per downward ray. It is shared by both ground probes and sorted in
        /// place before use.
        /// </summary>
        private static readonly RaycastHit[] s_raycastBuffer = new RaycastHit[8];
        private static readonly HitDistanceComparer s_hitDistanceComparer = new HitDistanceComparer();
        /// <summary>
        /// Key for the next allowed forage time, in DateTime ticks, in the network object's data. A
        /// missing value reads as 0, which Update treats as not yet scheduled.
        /// </summary>
        private static readonly int s_nextForageTimeHash = "TruffleBoars_NextForageTime".GetStableHashCode();

        private void Awake()
        {
            EnsureComponents();
        }

        /// <summary>
        /// Start repeats the lookup in case components were added after Awake. EnsureComponents
        /// only fills fields that are still null.
        /// </summary>
        private void Start()
        {
            EnsureComponents();
        }

        /// <summary>
        /// Disabling or destroying the behaviour ends any running dig and undoes the pause and
        /// trigger it set.
        /// </summary>
        private void OnDisable()
        {
            CleanupForage();
        }

        private void OnDestroy()
        {
            CleanupForage();
        }

        public MonsterAI MonsterAI => m_monsterAi;

        /// <summary>
        /// Runs the component lookup first, so an AI added after Start is still found before the
        /// settings are copied.
        /// </summary>
        public void ApplyFoodSearchSettings()
        {
            EnsureComponents();
            if (m_monsterAi != null)
            {
                ApplyFoodSearchSettingsToAI(m_monsterAi);
            }
        }

        /// <summary>
        /// Copies the configured food search range and interval onto the AI, keeping the AI's own
        /// value when a setting is zero or negative. A null consume list is replaced with an empty
        /// one. An empty list gets the item prefab named "Mushroom", but only once ObjectDB exists
        /// and has that prefab. A list that already has entries is left unchanged.
        /// </summary>
        public static void ApplyFoodSearchSettingsToAI(MonsterAI ai)
        {
            if (ai == null)
            {
                return;
            }

            if (Plugin.FoodSearchRange.Value > 0f)
            {
                ai.m_consumeSearchRange = Plugin.FoodSearchRange.Value;
            }

            if (Plugin.FoodSearchInterval.Value > 0f)
            {
                ai.m_consumeSearchInterval = Plugin.FoodSearchInterval.Value;
            }

            if (ai.m_consumeItems == null)
            {
                ai.m_consumeItems = new List<ItemDrop>();
            }

            if (ai.m_consumeItems.Count == 0 && ObjectDB.instance != null)
            {
                var mushroomPrefab = ObjectDB.instance.GetItemPrefab("Mushroom")?.GetComponent<ItemDrop>();
                if (mushroomPrefab != null)
                {
                    ai.m_consumeItems.Add(mushroomPrefab);
                }
            }
        }

        /// <summary>
        /// Called every frame from Update, so after all lookups succeed it costs only null checks.
        /// Food settings are applied to the AI at the moment it is first found. The animator is
        /// searched for on this object, then on its children, then on the character's own synced
        /// animation.
        /// </summary>
        private void EnsureComponents()
        {
            if (m_character == null)
            {
                m_character = GetComponent<Character>();
            }

            if (m_monsterAi == null)
            {
                m_monsterAi = GetComponent<MonsterAI>();
                if (m_monsterAi != null)
                {
                    ApplyFoodSearchSettingsToAI(m_monsterAi);
                }
            }

            if (m_tameable == null)
            {
                m_tameable = GetComponent<Tameable>();
            }

            if (m_nview == null)
            {
                m_nview = GetComponent<ZNetView>();
            }

            if (m_animator == null)
            {
                m_animator = GetComponent<ZSyncAnimation>() ?? GetComponentInChildren<ZSyncAnimation>() ?? m_character?.m_zanim;
            }
        }

        /// <summary>
        /// StopAllCoroutines runs first so a routine cannot change state again after the reset. The
        /// pause is cleared only when it is positive, and the trigger is reset only on an active
        /// animator. When no dig is running, nothing beyond stopping coroutines happens.
        /// </summary>
        private void CleanupForage()
        {
            StopAllCoroutines();
            if (m_isForaging)
            {
                m_isForaging = false;
                if (m_monsterAi != null && m_monsterAi.m_pauseTimer > 0f)
                {
                    m_monsterAi.m_pauseTimer = 0f;
                }

                if (m_character != null && m_character.m_animator != null && m_character.m_animator.isActiveAndEnabled)
                {
                    m_character.m_animator.ResetTrigger("consume");
                }
            }
        }

        private void Update()
        {
            // With the mod switched off, a dig in progress is cancelled at once rather than left
            // to finish.
            if (!Plugin.ModEnabled.Value)
            {
                if (m_isForaging)
                {
                    CleanupForage();
                }

                return;
            }

            EnsureComponents();

            // Only the owner continues, so a single peer schedules and spawns, and the stored time
            // is the one all peers see.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }

            if (m_character == null || m_character.IsDead() || m_character.IsStaggering() || m_character.IsKnockedBack())
            {
                return;
            }

            // Ignore if ridden or in use
            if (m_tameable != null && m_tameable.HaveRider())
            {
                return;
            }

            if (Plugin.RequireTamed.Value)
            {
                if (m_tameable == null || !m_tameable.IsTamed())
                {
                    return;
                }
            }

            if (!Plugin.PigletsCanForage.Value && IsBaby())
            {
                return;
            }

            // Suppressed by combat and AI states
            if (m_monsterAi != null)
            {
                // A hit taken within the last 2 seconds also blocks foraging. The same four AI
                // checks are repeated between dig stages.
                if (m_monsterAi.IsAlerted() || m_monsterAi.HaveTarget() || m_monsterAi.IsSleeping() || m_monsterAi.m_timeSinceHurt < 2.0f)
                {
                    return;
                }
            }

            if (Plugin.RequireFed.Value)
            {
                if (m_tameable != null && m_tameable.IsHungry())
                {
                    return;
                }
            }

            // Comes after the other gates and before the timer, so a running routine is never
            // started twice.
            if (m_isForaging)
            {
                return;
            }

            // Retry timer to avoid checking environment every frame
            if (m_retryTimer > 0f)
            {
                // Time spent blocked by earlier gates does not count down this timer.
                m_retryTimer -= Time.deltaTime;
                return;
            }

            // Level 1 means no stars, so starLevel is 0 for a plain creature, 1 for one star and 2
            // for two. Levels below 1 clamp to 0.
            int starLevel = Mathf.Max(0, m_character.GetLevel() - 1);
            long nextTimeTicks = m_nview.GetZDO().GetLong(s_nextForageTimeHash, 0L);
            // Network game time is preferred so stored ticks compare against one clock on any
            // owner. UTC wall time is used only when ZNet is absent.
            DateTime now = ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.UtcNow;

            // A creature with no stored time gets a short staggered first delay instead of digging
            // at once.
            if (nextTimeTicks == 0L)
            {
                ScheduleNextForage(starLevel, true);
                return;
            }

            if (now.Ticks < nextTimeTicks)
            {
                return;
            }

            // Ground and nearby item constraints
            if (!CanForageOnCurrentGround(out Vector3 groundPos))
            {
                // A failed ground check retries after 5 to 15 seconds. The stored time is
                // untouched, so the dig happens as soon as a later check passes.
                m_retryTimer = UnityEngine.Random.Range(5f, 15f);
                return;
            }

            if (HasTooManyItemsNearby(groundPos))
            {
                // A crowded spot waits longer, 15 to 30 seconds, before checking again.
                m_retryTimer = UnityEngine.Random.Range(15f, 30f);
                return;
            }

            // Success! Schedule next foraging time and execute it
            ScheduleNextForage(starLevel, false);
            // The next time was stored just above, before the dig starts. A routine cancelled
            // midway therefore still uses up this slot, and the next attempt waits a full
            // interval.
            string dropPrefabName = DetermineDropPrefab(starLevel);
            int quantity = DetermineDropQuantity(starLevel);

            StartCoroutine(ForageRoutine(groundPos, dropPrefabName, quantity));
        }

        /// <summary>
        /// Any creature with a Growup component counts as a baby. Otherwise the object name is
        /// matched against "piggy" or "piglet", ignoring case.
        /// </summary>
        private bool IsBaby()
        {
            var growup = GetComponent<Growup>();
            if (growup != null)
            {
                return true;
            }

            string objName = gameObject.name;
            if (objName.IndexOf("piggy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                objName.IndexOf("piglet", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        private void ScheduleNextForage(int starLevel, bool initialStagger)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            // The minimum is raised to at least 5 seconds and the maximum to at least the minimum,
            // so a reversed pair collapses to the minimum. With a 300 second minimum, the
            // staggered first roll draws from 75 to 225 seconds.
            float minInterval = Mathf.Max(5f, Plugin.MinForageInterval.Value);
            float maxInterval = Mathf.Max(minInterval, Plugin.MaxForageInterval.Value);

            float baseInterval = initialStagger
                ? UnityEngine.Random.Range(minInterval * 0.25f, minInterval * 0.75f)
                : UnityEngine.Random.Range(minInterval, maxInterval);

            // Apply star level multiplier (minimum 20% of configured interval)
            float reductionPerStar = Mathf.Clamp(Plugin.StarCooldownReductionPercent.Value, 0f, 40f) / 100f;
            // The per-star cut is capped at 40 percent and the multiplier floored at 0.2. With 10
            // percent, a two-star roll of 450 seconds becomes 450 × 0.8 = 360. With 40 percent,
            // two stars give 1 − 0.8 = 0.2, and three would also give 0.2 rather than a negative
            // value.
            float multiplier = Mathf.Max(0.2f, 1f - (reductionPerStar * starLevel));

            float finalIntervalSec = baseInterval * multiplier;
            DateTime now = ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.UtcNow;
            DateTime nextTime = now.AddSeconds(finalIntervalSec);

            // Keeping the time in the network object's data lets the cooldown carry over when
            // ownership moves, instead of living only in this component.
            m_nview.GetZDO().Set(s_nextForageTimeHash, nextTime.Ticks);
        }

        /// <summary>
        /// Only starred creatures can roll the rare drop, and every level from two stars up uses
        /// the two-star chance. With a 25 percent setting, a roll from 0 to 100 below 25 picks the
        /// rare prefab, provided one is configured. Otherwise the trimmed default is used, or
        /// "Mushroom" when the default is blank.
        /// </summary>
        private string DetermineDropPrefab(int starLevel)
        {
            float rareChance = 0f;
            if (starLevel == 1)
            {
                rareChance = Mathf.Clamp(Plugin.OneStarRareChance.Value, 0f, 100f);
            }
            else if (starLevel >= 2)
            {
                rareChance = Mathf.Clamp(Plugin.TwoStarRareChance.Value, 0f, 100f);
            }

            if (rareChance > 0f && UnityEngine.Random.Range(0f, 100f) < rareChance && !string.IsNullOrWhiteSpace(Plugin.RareDropPrefab.Value))
            {
                return Plugin.RareDropPrefab.Value.Trim();
            }

            if (string.IsNullOrWhiteSpace(Plugin.DefaultDropPrefab.Value))
            {
                return "Mushroom";
            }

            return Plugin.DefaultDropPrefab.Value.Trim();
        }

        /// <summary>
        /// Adds at most one extra item. At 15 percent per star, a two-star creature has a 30
        /// percent chance of 2 items. The chance is clamped to 100, so the result is always 1 or 2.
        /// </summary>
        private int DetermineDropQuantity(int starLevel)
        {
            int quantity = 1;
            if (starLevel > 0)
            {
                float bonusChance = Mathf.Clamp(Plugin.BonusDropChancePerStar.Value * starLevel, 0f, 100f);
                if (UnityEngine.Random.Range(0f, 100f) < bonusChance)
                {
                    quantity += 1;
                }
            }
            return quantity;
        }

        /// <summary>
        /// Casts 2.5 units down from 0.7 above the feet and walks hits nearest first, skipping
        /// creatures. The first building piece decides alone: its hit point is accepted when
        /// structures are allowed, otherwise the check fails. The first terrain hit is accepted
        /// unless it is paved and roads are disallowed. Other surfaces are passed over, and
        /// groundPos keeps the creature's position when the check fails.
        /// </summary>
        private bool CanForageOnCurrentGround(out Vector3 groundPos)
        {
            groundPos = transform.position;

            if (m_character == null || m_character.IsSwimming() || !m_character.IsOnGround())
            {
                return false;
            }

            Vector3 rayOrigin = transform.position + Vector3.up * 0.7f;
            int mask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid");

            int count = Physics.RaycastNonAlloc(rayOrigin, Vector3.down, s_raycastBuffer, 2.5f, mask, QueryTriggerInteraction.Ignore);
            if (count > 1)
            {
                // RaycastNonAlloc returns hits in no guaranteed order, so they are sorted to let
                // the nearest surface decide.
                Array.Sort(s_raycastBuffer, 0, count, s_hitDistanceComparer);
            }

            for (int i = 0; i < count; i++)
            {
                var hit = s_raycastBuffer[i];
                if (hit.collider == null) continue;

                // Ignore if we hit the boar itself or other creatures
                var characterHit = hit.collider.GetComponentInParent<Character>();
                if (characterHit != null)
                {
                    continue;
                }

                var pieceHit = hit.collider.GetComponentInParent<Piece>();
                if (pieceHit != null)
                {
                    if (Plugin.AllowOnStructures.Value)
                    {
                        groundPos = hit.point;
                        return true;
                    }
                    return false; // Built-over ground: stop
                }

                var hmap = hit.collider.GetComponentInParent<Heightmap>();
                bool isTerrain = hit.collider.gameObject.layer == LayerMask.NameToLayer("terrain");

                if (hmap != null || isTerrain)
                {
                    groundPos = hit.point;

                    if (!Plugin.AllowOnPavedRoads.Value && IsPavedRoad(hit.point))
                    {
                        return false;
                    }

                    return true;
                }
            }

            return false; // No valid ground was hit
        }

        /// <summary>
        /// Reads the blue channel of the terrain paint mask at the position and treats values above
        /// 0.5 as paved. The terrain modifier's own mask is tried first with bounds checks. If it
        /// is absent or the point lies outside it, the heightmap's mask is read instead.
        /// </summary>
        private static bool IsPavedRoad(Vector3 pos)
        {
            try
            {
                var compiler = TerrainComp.FindTerrainCompiler(pos);
                if (compiler != null && compiler.m_paintMask != null && compiler.m_hmap != null)
                {
                    compiler.m_hmap.WorldToVertexMask(pos, out int x, out int y);
                    int pitch = compiler.m_pitch;
                    if (pitch > 0 && x >= 0 && x < compiler.m_width && y >= 0 && y < compiler.m_width)
                    {
                        // Row-major index into the mask. For example, with pitch 65, vertex (3, 2)
                        // maps to 2 × 65 + 3 = 133.
                        int idx = y * pitch + x;
                        if (idx >= 0 && idx < compiler.m_paintMask.Length)
                        {
                            return compiler.m_paintMask[idx].b > 0.5f;
                        }
                    }
                }

                var hmap = Heightmap.FindHeightmap(pos);
                if (hmap != null)
                {
                    Color paintColor = hmap.GetPaintMask(pos);
                    return paintColor.b > 0.5f;
                }
            }
            catch
            {
                // Silently fall back to false on any error
            }

            return false;
        }

        /// <summary>
        /// Counts forage-like items in a sphere around the dig point, weighting each by its stack
        /// size, and returns true as soon as the total reaches the configured limit. For example,
        /// with a limit of 5, two stacks of 3 mushrooms already block. A limit of zero or less
        /// turns the check off, and the radius is never below 1.
        /// </summary>
        private bool HasTooManyItemsNearby(Vector3 pos)
        {
            if (Plugin.MaxNearbyItems.Value <= 0)
            {
                return false;
            }

            int count = 0;
            float radius = Mathf.Max(1f, Plugin.NearbyScanRadius.Value);
            int itemLayer = LayerMask.GetMask("item");

            int colliderCount = Physics.OverlapSphereNonAlloc(pos, radius, s_itemScanBuffer, itemLayer, QueryTriggerInteraction.Ignore);
            try
            {
                // One item can have several colliders, so each ItemDrop is counted only the first
                // time it appears.
                var scannedItems = new HashSet<ItemDrop>();
                for (int i = 0; i < colliderCount; i++)
                {
                    var col = s_itemScanBuffer[i];
                    if (col == null) continue;

                    var itemDrop = col.GetComponentInParent<ItemDrop>();
                    if (itemDrop != null && itemDrop.m_itemData != null)
                    {
                        if (!scannedItems.Add(itemDrop))
                        {
                            continue; // Deduplicate items with multiple colliders
                        }

                        string name = itemDrop.m_itemData.m_dropPrefab != null
                            ? itemDrop.m_itemData.m_dropPrefab.name
                            : Utils.GetPrefabName(itemDrop.gameObject);
                        if (IsForageDrop(name))
                        {
                            count += Mathf.Max(1, itemDrop.m_itemData.m_stack);
                            if (count >= Plugin.MaxNearbyItems.Value)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Clears the used slots so the shared buffer stops referencing these colliders,
                // including after the early return.
                Array.Clear(s_itemScanBuffer, 0, colliderCount);
            }

            return false;
        }

        /// <summary>
        /// Matches the configured default and rare names ignoring case, and also any name
        /// containing "Mushroom", so other mushroom kinds nearby count toward the limit too.
        /// </summary>
        private static bool IsForageDrop(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            string defaultPrefab = Plugin.DefaultDropPrefab.Value?.Trim() ?? "";
            string rarePrefab = Plugin.RareDropPrefab.Value?.Trim() ?? "";

            if (!string.IsNullOrEmpty(defaultPrefab) && string.Equals(name, defaultPrefab, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(rarePrefab) && string.Equals(name, rarePrefab, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (name.IndexOf("Mushroom", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs about 2.5 seconds across four waits (0.4, 0.9, 0.7 and 0.5). After each of the
        /// first three it rechecks conditions and, on failure, cleans up and ends without spawning.
        /// The 3.5 second AI pause covers the whole dig. The snout point is fixed at the start, so
        /// effects and items appear where the creature faced when it began.
        /// </summary>
        private IEnumerator ForageRoutine(Vector3 groundPos, string dropPrefabName, int quantity)
        {
            m_isForaging = true;

            if (m_monsterAi != null)
            {
                m_monsterAi.StopMoving();
                m_monsterAi.m_pauseTimer = 3.5f;
            }

            // Calculate snout position snapped to actual terrain surface under mouth to prevent floating drops
            Vector3 snoutPos = GetGroundSnoutPosition();

            if (m_animator != null)
            {
                m_animator.SetTrigger("consume");
            }

            // Stage 1: Beginning of digging (0.4s)
            yield return new WaitForSeconds(0.4f);
            if (!CanContinueForaging(groundPos))
            {
                CleanupForage();
                yield break;
            }

            PlayDigEffectsLocal(snoutPos);

            // Stage 2: Deep digging (0.9s)
            yield return new WaitForSeconds(0.9f);
            if (!CanContinueForaging(groundPos))
            {
                CleanupForage();
                yield break;
            }

            PlayDigEffectsLocal(snoutPos);

            // Stage 3: Reveal item (0.7s)
            yield return new WaitForSeconds(0.7f);
            if (!CanContinueForaging(groundPos))
            {
                CleanupForage();
                yield break;
            }

            SpawnForagedItem(dropPrefabName, quantity, snoutPos);

            if (Plugin.ShowHeartEffect.Value)
            {
                PlayHeartEffectLocal(transform.position + Vector3.up * 0.8f);
            }

            // Wrap up
            yield return new WaitForSeconds(0.5f);
            // The flag stays set through the final half second, keeping Update from acting until
            // the routine ends.
            m_isForaging = false;
        }

        /// <summary>
        /// Probes from one unit above a point 0.75 ahead of the creature and returns the nearest
        /// non-creature hit, raised by 0.05. Unlike the ground check, any layer in the mask counts
        /// here. With no hit, it returns the start point raised by 0.1.
        /// </summary>
        private Vector3 GetGroundSnoutPosition()
        {
            Vector3 snoutRayStart = transform.position + transform.forward * 0.75f;
            int mask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid");

            int count = Physics.RaycastNonAlloc(snoutRayStart + Vector3.up, Vector3.down, s_raycastBuffer, 2.5f, mask, QueryTriggerInteraction.Ignore);
            if (count > 1)
            {
                Array.Sort(s_raycastBuffer, 0, count, s_hitDistanceComparer);
            }

            for (int i = 0; i < count; i++)
            {
                var hit = s_raycastBuffer[i];
                if (hit.collider == null) continue;
                if (hit.collider.GetComponentInParent<Character>() != null) continue;

                return hit.point + Vector3.up * 0.05f;
            }

            return snoutRayStart + Vector3.up * 0.1f;
        }

        /// <summary>
        /// Repeats Update's health, ownership and AI gates. It also fails once the creature has
        /// moved more than 2 units from the point where the ground check succeeded.
        /// </summary>
        private bool CanContinueForaging(Vector3 initialPos)
        {
            if (m_character == null || m_character.IsDead() || m_character.IsStaggering() || m_character.IsKnockedBack())
            {
                return false;
            }

            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return false;
            }

            if (m_monsterAi != null)
            {
                if (m_monsterAi.IsAlerted() || m_monsterAi.HaveTarget() || m_monsterAi.IsSleeping() || m_monsterAi.m_timeSinceHurt < 2.0f)
                {
                    return false;
                }
            }

            if (Vector3.Distance(transform.position, initialPos) > 2.0f)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each chain uses the first prefab name the scene registry knows, so missing names are
        /// skipped, and nothing plays if all are missing. The consume effects play only when the
        /// character is a Humanoid with effects set.
        /// </summary>
        private void PlayDigEffectsLocal(Vector3 pos)
        {
            if (ZNetScene.instance == null)
            {
                return;
            }

            // Dirt particle burst
            if (Plugin.SpawnDirtParticles.Value)
            {
                var vfx = ZNetScene.instance.GetPrefab("vfx_Place_digg") ??
                          ZNetScene.instance.GetPrefab("vfx_Place_mud_road") ??
                          ZNetScene.instance.GetPrefab("vfx_Place_replant") ??
                          ZNetScene.instance.GetPrefab("vfx_dirt_hit") ??
                          ZNetScene.instance.GetPrefab("vfx_Place_dirt") ??
                          ZNetScene.instance.GetPrefab("vfx_Place_cultivate");

                if (vfx != null)
                {
                    UnityEngine.Object.Instantiate(vfx, pos, Quaternion.identity);
                }
            }

            // Dig sound
            if (Plugin.PlayDigSound.Value)
            {
                var sfx = ZNetScene.instance.GetPrefab("sfx_build_hoe") ??
                          ZNetScene.instance.GetPrefab("sfx_build_cultivator") ??
                          ZNetScene.instance.GetPrefab("sfx_build_hammer_dirt") ??
                          ZNetScene.instance.GetPrefab("sfx_character_push");

                if (sfx != null)
                {
                    UnityEngine.Object.Instantiate(sfx, pos, Quaternion.identity);
                }
            }

            // Trigger boar's eating particle effects locally
            if (m_character is Humanoid humanoid && humanoid.m_consumeItemEffects != null)
            {
                humanoid.m_consumeItemEffects.Create(pos, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
        }

        /// <summary>
        /// Plays the pet effect only when a Tameable with that effect is present.
        /// </summary>
        private void PlayHeartEffectLocal(Vector3 pos)
        {
            if (m_tameable != null && m_tameable.m_petEffect != null)
            {
                m_tameable.m_petEffect.Create(pos, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
        }

        /// <summary>
        /// Checks ownership again because ownership can change during the routine's waits. The name
        /// is looked up in the scene registry, then ObjectDB. If both fail it falls back to
        /// "Mushroom", and nothing spawns if that is missing too.
        /// </summary>
        private void SpawnForagedItem(string prefabName, int count, Vector3 snoutPos)
        {
            if (ZNetScene.instance == null)
            {
                return;
            }

            // Verify we are the owner before spawning
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName) ?? ObjectDB.instance?.GetItemPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"[TruffleBoars] Drop prefab '{prefabName}' not found in ZNetScene! Falling back to 'Mushroom'.");
                prefab = ZNetScene.instance.GetPrefab("Mushroom") ?? ObjectDB.instance?.GetItemPrefab("Mushroom");
                if (prefab == null)
                {
                    return;
                }
            }

            for (int i = 0; i < count; i++)
            {
                // With two items, each gets its own offset of up to 0.2 on each horizontal axis so
                // they do not appear at exactly the same point.
                Vector3 offset = count > 1
                    ? new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), 0f, UnityEngine.Random.Range(-0.2f, 0.2f))
                    : Vector3.zero;

                Vector3 spawnPos = snoutPos + offset + Vector3.up * 0.12f; // Gentle pop above the dug hole
                Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);

                GameObject drop = UnityEngine.Object.Instantiate(prefab, spawnPos, rot);

                // Set item world level scaling
                var itemDrop = drop.GetComponent<ItemDrop>();
                if (itemDrop != null)
                {
                    // Stores the game's current world level on the spawned item's data.
                    itemDrop.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                }

                // Physics vertical launch
                var rb = drop.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // The body is woken and given an upward speed of 1.8 to 2.4, with up to 0.4
                    // sideways drift and random spin, so the item pops out of the hole.
                    rb.WakeUp();
                    rb.velocity = new Vector3(
                        UnityEngine.Random.Range(-0.4f, 0.4f),
                        UnityEngine.Random.Range(1.8f, 2.4f),
                        UnityEngine.Random.Range(-0.4f, 0.4f)
                    );
                    rb.angularVelocity = new Vector3(
                        UnityEngine.Random.Range(-2f, 2f),
                        UnityEngine.Random.Range(-2f, 2f),
                        UnityEngine.Random.Range(-2f, 2f)
                    );
                }
            }
        }

        /// <summary>
        /// Sorts hits by ascending distance for Array.Sort over the shared hit buffer.
        /// </summary>
        private class HitDistanceComparer : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit x, RaycastHit y)
            {
                return x.distance.CompareTo(y.distance);
            }
        }
    }
}
