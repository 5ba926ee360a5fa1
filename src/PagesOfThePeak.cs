/*
 * Holds the shared state of a page-collection run and turns it into a Base64 string and back.
 * RunState keeps counters, a phase string, the pages placed in the world and a tally of pages per
 * actor. Collect marks one page used and credits an actor, and ResetSegment clears everything for
 * a new segment. StateWire.Encode writes the fields in a fixed order with a BinaryWriter, and
 * Decode reads them back in that same order, returning null on any mismatch, so the two methods
 * must always change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PagesOfThePeak
{
    public enum SlenderContactOutcome { KnockoutOnly, AlwaysKill, FirstKnockoutThenKill }

    [Serializable]
    public class Page { public int id, segment; public Vector3 position; public bool used; }

    [Serializable]
    public class Reward { public int actor, pages; }

    [Serializable]
    public class RunState
    {
        /// <summary>
        /// Each of these starts at zero and crosses the wire as a 32-bit int.
        /// </summary>
        public int revision, pages, enemy, target, lastCollector, attackSerial;
        public string run = "";
        /// <summary>
        /// Stays -1 until ResetSegment gives a real segment; Encode also writes -1 as the segment
        /// of a null page entry.
        /// </summary>
        public int segment = -1;
        /// <summary>
        /// ResetSegment puts this back to "Dormant", and Encode writes "Dormant" in place of null.
        /// </summary>
        public string phase = "Dormant";
        public float bonusPerPage = 0.02f;
        public List<Page> worldPages = new List<Page>();
        public List<Reward> rewards = new List<Reward>();
        /// <summary>
        /// Linear search that returns the tally of the first reward for this actor, or 0 when the
        /// actor has collected nothing.
        /// </summary>
        public int Owned(int actor)
        {
            Reward r = rewards.Find(x => x.actor == actor);
            return r == null ? 0 : r.pages;
        }

        /// <summary>
        /// Keeps run, revision and bonusPerPage; every counter, the phase and both lists are reset.
        /// </summary>
        public void ResetSegment(int newSegment)
        {
            segment = newSegment;
            pages = 0;
            enemy = 0;
            target = 0;
            lastCollector = 0;
            attackSerial = 0;
            phase = "Dormant";
            worldPages.Clear();
            rewards.Clear();
        }

        /// <summary>
        /// Returns false for an unknown id or a page already used, so collecting the same id twice
        /// counts once. Example: actor 7 collects ids 1 and 2, so pages becomes 2 and a single
        /// Reward {actor 7, pages 2} exists.
        /// </summary>
        public bool Collect(int id, int actor)
        {
            Page page = worldPages.Find(x => x.id == id);
            if (page == null || page.used) return false;
            page.used = true;
            pages++;
            lastCollector = actor;
            Reward reward = rewards.Find(x => x.actor == actor);
            if (reward == null)
            {
                reward = new Reward { actor = actor };
                rewards.Add(reward);
            }
            reward.pages++;
            return true;
        }
    }

    [Serializable]
    public class Message { public string mod = "QUASADEX.PagesOfThePeak.3", kind, run, payload; public int id; }

    internal static class StateWire
    {
        /// <summary>
        /// Written first; Decode rejects a payload carrying any other value.
        /// </summary>
        private const int WireVersion = 1;
        /// <summary>
        /// Encode silently drops pages past this count, while Decode rejects a payload that claims
        /// more.
        /// </summary>
        internal const int MaxPages = 96;
        private const int MaxRewards = 32;

        /// <summary>
        /// A null state encodes to an empty string, which Decode maps back to null.
        /// </summary>
        public static string Encode(RunState state)
        {
            if (state == null) return "";
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(WireVersion);
                writer.Write(state.run ?? "");
                writer.Write(state.revision);
                writer.Write(state.pages);
                writer.Write(state.enemy);
                writer.Write(state.target);
                writer.Write(state.lastCollector);
                writer.Write(state.attackSerial);
                writer.Write(state.segment);
                writer.Write(state.phase ?? "Dormant");
                writer.Write(state.bonusPerPage);

                // With 100 pages, only the first 96 are written, and the count written matches the
                // entries so the reader stays aligned.
                int pageCount = state.worldPages == null ? 0 : Math.Min(state.worldPages.Count, MaxPages);
                writer.Write(pageCount);
                for (int i = 0; i < pageCount; i++)
                {
                    Page page = state.worldPages[i];
                    // A null entry becomes id 0, segment -1, a zero position and unused, so every
                    // page record keeps the same size.
                    writer.Write(page != null ? page.id : 0);
                    writer.Write(page != null ? page.segment : -1);
                    Vector3 position = page != null ? page.position : Vector3.zero;
                    writer.Write(position.x);
                    writer.Write(position.y);
                    writer.Write(position.z);
                    writer.Write(page != null && page.used);
                }

                int rewardCount = state.rewards == null ? 0 : Math.Min(state.rewards.Count, MaxRewards);
                writer.Write(rewardCount);
                for (int i = 0; i < rewardCount; i++)
                {
                    Reward reward = state.rewards[i];
                    writer.Write(reward != null ? reward.actor : 0);
                    writer.Write(reward != null ? reward.pages : 0);
                }
                writer.Flush();
                // Base64 lets the bytes travel in a string field.
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Returns null for an empty string, bad Base64, a wrong version, an out-of-range count or
        /// truncated data, because a short read throws and the catch below handles it.
        /// </summary>
        public static RunState Decode(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return null;
            byte[] bytes;
            try { bytes = Convert.FromBase64String(payload); }
            catch { return null; }

            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                try
                {
                    // From here on, the read order must match the write order in Encode exactly.
                    if (reader.ReadInt32() != WireVersion) return null;
                    RunState state = new RunState();
                    state.run = reader.ReadString();
                    state.revision = reader.ReadInt32();
                    state.pages = reader.ReadInt32();
                    state.enemy = reader.ReadInt32();
                    state.target = reader.ReadInt32();
                    state.lastCollector = reader.ReadInt32();
                    state.attackSerial = reader.ReadInt32();
                    state.segment = reader.ReadInt32();
                    state.phase = reader.ReadString();
                    state.bonusPerPage = reader.ReadSingle();

                    int pageCount = reader.ReadInt32();
                    // The count is checked before the loop, so a corrupt or negative value cannot
                    // start a long read.
                    if (pageCount < 0 || pageCount > MaxPages) return null;
                    state.worldPages.Clear();
                    for (int i = 0; i < pageCount; i++)
                    {
                        Page page = new Page();
                        page.id = reader.ReadInt32();
                        page.segment = reader.ReadInt32();
                        page.position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        page.used = reader.ReadBoolean();
                        state.worldPages.Add(page);
                    }

                    int rewardCount = reader.ReadInt32();
                    if (rewardCount < 0 || rewardCount > MaxRewards) return null;
                    state.rewards.Clear();
                    for (int i = 0; i < rewardCount; i++)
                    {
                        // The object initializer runs in source order, reading actor and then
                        // pages, just as Encode wrote them.
                        state.rewards.Add(new Reward { actor = reader.ReadInt32(), pages = reader.ReadInt32() });
                    }

                    // Any bytes left after the rewards are ignored.
                    return state;
                }
                catch { return null; }
            }
        }
    }
}
