/*
 * Keeps this client's rope links, keyed by the pair id of their two actors, in step with the
 * transport. Tie and Untie apply locally at once and publish with a new sequence number. When the
 * transport echoes own writes, incoming updates for a key are ignored until the echo of the latest
 * local write returns, so an older remote state cannot overwrite a newer local one. End updates
 * that reach an unknown link or a different tie id are parked and applied once a link with that
 * tie id appears. Bind sets the actor id that tags writes and picks this client's end.
 */
using System;
using System.Collections.Generic;
using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    /// <summary>
    /// Owns the ropes known on this client and keeps them in step with the
    /// transport.
    /// </summary>
    public sealed class LinkRegistry
    {
        private readonly ILinkTransport _transport;
        private readonly Dictionary<long, RopeLink> _links = new Dictionary<long, RopeLink>();
        /// <summary>
        /// Parked end updates, one per end key; a newer orphan for the same key replaces the older
        /// one.
        /// </summary>
        private readonly Dictionary<string, EndUpdate> _orphanEnds = new Dictionary<string, EndUpdate>();
        /// <summary>
        /// Last sequence published per link key; filled only when the transport echoes own updates.
        /// </summary>
        private readonly Dictionary<string, int> _sentSequences = new Dictionary<string, int>();
        /// <summary>
        /// Last sequence this actor saw come back from the transport per key; a key with no entry
        /// counts as 0 in HasPendingWrite.
        /// </summary>
        private readonly Dictionary<string, int> _echoedSequences = new Dictionary<string, int>();
        private readonly List<RopeLink> _removalBuffer = new List<RopeLink>();

        private int _localActor;
        /// <summary>
        /// Starts at 0, so the first NextSequence returns 1; it both orders writes and feeds the
        /// tie id.
        /// </summary>
        private int _sequence;

        public LinkRegistry(ILinkTransport transport)
        {
            _transport = transport;
        }

        public event Action<RopeLink> LinkAdded;
        public event Action<RopeLink> LinkRemoved;

        public IReadOnlyCollection<RopeLink> Links => _links.Values;
        public int PendingEndCount => _orphanEnds.Count;
        public int LocalActor => _localActor;

        public void Bind(int localActor)
        {
            _localActor = localActor;
        }

        public bool TryGet(int firstActor, int secondActor, out RopeLink link)
        {
            return _links.TryGetValue(LinkKeys.PairId(firstActor, secondActor), out link);
        }

        /// <summary>
        /// Returns the first held link in dictionary enumeration order, so with several held links
        /// the choice is not fixed.
        /// </summary>
        public bool TryGetHeld(int actor, out RopeLink held)
        {
            foreach (var link in _links.Values)
            {
                if (link.IsHeldBy(actor))
                {
                    held = link;
                    return true;
                }
            }

            held = null;
            return false;
        }

        public void Receive(LinkUpdate update)
        {
            if (!LinkKeys.TryParse(update.Key, out var first, out var second)) return;

            // Own echo: record it, but apply it only if no later own write is still in flight.
            // Example: sequences 3 and 4 sent, echo 3 arrives; 4 > 3 is still pending, so state 3
            // is skipped and echo 4 applies.
            if (update.WriterActor == _localActor)
            {
                _echoedSequences[update.Key] = update.Sequence;
                if (!HasPendingWrite(update.Key)) Apply(first, second, update.State);
                return;
            }

            // A remote write to a key with an own write in flight is dropped; the local state
            // stands until the echo returns.
            if (HasPendingWrite(update.Key)) return;
            Apply(first, second, update.State);
        }

        public void ReceiveEnd(EndUpdate update)
        {
            if (!LinkKeys.TryParseEnd(update.Key, out var first, out var second, out var actor)) return;
            // Updates about this client's own end are ignored, so the local end state is never
            // overwritten from outside.
            if (actor == _localActor) return;

            if (!TryGet(first, second, out var link) || link.TieId != update.State.TieId)
            {
                _orphanEnds[update.Key] = update;
                return;
            }

            ApplyEnd(link.EndOf(actor), update.State);
        }

        public void Tie(int firstActor, int secondActor)
        {
            var sequence = NextSequence();
            // The tie id is built from the local actor and a new sequence, so tying the same pair
            // again gives a new id and Apply re-ties the existing link.
            var state = new LinkState(true, LinkState.ComposeTieId(_localActor, sequence));

            Apply(firstActor, secondActor, state);
            Send(LinkKeys.Build(firstActor, secondActor), state, sequence);
        }

        public void Untie(RopeLink link)
        {
            Remove(link.FirstActor, link.SecondActor);
            // Removal happens before sending; the echo then finds no link and Remove does nothing.
            Send(link.Key, LinkState.Untied, NextSequence());
        }

        public void Grab(RopeLink link)
        {
            var end = link.EndOf(_localActor);
            end.IsHeld = true;
            // Grabbing always starts with nothing reeled in at this end.
            end.Reel = 0f;

            PublishEnd(link, end);
        }

        public void Release(RopeLink link)
        {
            var end = link.EndOf(_localActor);
            end.Reset();

            PublishEnd(link, end);
        }

        public void SetReel(RopeLink link, float reel)
        {
            ReelLocally(link, reel);
            PublishOwnEnd(link);
        }

        /// <summary>
        /// Moves this actor's own length without publishing it.
        /// </summary>
        public void ReelLocally(RopeLink link, float reel)
        {
            link.EndOf(_localActor).Reel = reel;
        }

        public void PublishOwnEnd(RopeLink link)
        {
            PublishEnd(link, link.EndOf(_localActor));
        }

        public void ReleaseAllHeld()
        {
            foreach (var link in _links.Values)
                if (link.IsHeldBy(_localActor)) Release(link);
        }

        public void UntieActor(int actor)
        {
            _removalBuffer.Clear();
            foreach (var link in _links.Values)
                if (link.Contains(actor)) _removalBuffer.Add(link);
            // Links are collected first because Untie removes them from _links, which cannot
            // change while it is being enumerated.
            foreach (var link in _removalBuffer) Untie(link);
        }

        public void Clear()
        {
            _removalBuffer.Clear();
            // Copied for the same reason: Remove alters _links and raises LinkRemoved for each
            // link.
            _removalBuffer.AddRange(_links.Values);
            foreach (var link in _removalBuffer) Remove(link.FirstActor, link.SecondActor);
            _orphanEnds.Clear();
            _sentSequences.Clear();
            _echoedSequences.Clear();
        }

        private bool HasPendingWrite(string key)
        {
            if (!_sentSequences.TryGetValue(key, out var sent)) return false;
            _echoedSequences.TryGetValue(key, out var echoed);
            return sent > echoed;
        }

        private int NextSequence() => ++_sequence;

        private void Send(string key, LinkState state, int sequence)
        {
            // Without echoes nothing is recorded here, so HasPendingWrite stays false and remote
            // updates always apply.
            if (_transport.EchoesOwnUpdates) _sentSequences[key] = sequence;
            _transport.Publish(new LinkUpdate(key, state, _localActor, sequence));
        }

        private void PublishEnd(RopeLink link, RopeEnd end)
        {
            _transport.PublishEnd(new EndUpdate(link.EndKey(end.Actor), new EndState(link.TieId, end.IsHeld, end.Reel)));
        }

        private void Apply(int firstActor, int secondActor, LinkState state)
        {
            var pairId = LinkKeys.PairId(firstActor, secondActor);

            if (!state.IsTied)
            {
                Remove(firstActor, secondActor);
                return;
            }

            if (_links.TryGetValue(pairId, out var link))
            {
                // The same tie id is a no-op, so repeated or echoed tie updates change nothing and
                // raise no event.
                if (link.TieId == state.TieId) return;

                // A new tie id on an existing pair re-ties it in place without raising LinkAdded,
                // then takes any parked ends that carry the new id.
                link.Retie(state.TieId);
                AdoptOrphans(link);
            }
            else
            {
                link = new RopeLink(firstActor, secondActor, state.TieId);
                _links.Add(pairId, link);
                AdoptOrphans(link);
                LinkAdded?.Invoke(link);
            }
        }

        private void AdoptOrphans(RopeLink link)
        {
            AdoptOrphan(link, link.First);
            AdoptOrphan(link, link.Second);
        }

        private void AdoptOrphan(RopeLink link, RopeEnd end)
        {
            var key = link.EndKey(end.Actor);
            if (!_orphanEnds.TryGetValue(key, out var update)) return;

            _orphanEnds.Remove(key);
            // The orphan is removed even when its tie id differs, so ends from an older tie are
            // dropped here.
            if (update.State.TieId == link.TieId) ApplyEnd(end, update.State);
        }

        private void ApplyEnd(RopeEnd end, EndState state)
        {
            end.IsHeld = state.IsHeld;
            // An end that is not held always has zero reel, whatever reel the update carried.
            end.Reel = state.IsHeld ? state.Reel : 0f;
        }

        private void Remove(int firstActor, int secondActor)
        {
            var pairId = LinkKeys.PairId(firstActor, secondActor);
            if (!_links.TryGetValue(pairId, out var link)) return;

            _links.Remove(pairId);
            // Parked ends for a removed link are dropped so they cannot attach to a later tie of
            // the same pair.
            _orphanEnds.Remove(link.EndKey(link.FirstActor));
            _orphanEnds.Remove(link.EndKey(link.SecondActor));
            LinkRemoved?.Invoke(link);
        }
    }
}
