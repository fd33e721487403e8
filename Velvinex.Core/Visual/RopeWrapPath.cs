using System;
using System.Collections.Generic;
using System.Numerics;
using Velvinex.Core.Physics;

namespace Velvinex.Core.Visual
{
    // The wrap path of a rope. contacts[0] is endpoint A and the last is endpoint B; between
    // them ordered wrap contacts. Every chord between two neighbouring points carries its own
    // material length, and the materials always sum to the rope's total length.
    // The path is updated every tick, either by simulating against the obstacles or by
    // following a leader's transmitted path.
    public sealed class RopeWrapPath
    {
        public const int MaxContacts = 24;
        public const float ContactLift = 2f;
        public const float TautTolerance = 0.01f;
        public const float MaxEndJump = 3f;

        private const float MinGap = 2f;
        private const int EdgeSearchSteps = 10;
        private const float SlackFlowRate = 4f;
        private const float MinMaterial = 0.01f;
        private const float FollowRate = 10f;

        private const float ClimbFriction = 0.36f;

        private const float ClimbSpeed = 2f;
        private const float ClimbClearance = 0.5f;

        // Headings tried in turn by Climb, as weights of the pull, up and across.
        private static readonly Vector3[] ClimbBlends =
        {
            new(1f, 1f, 0f), new(1f, 1f, 1f), new(1f, 1f, -1f),
            new(0f, 1f, 1f), new(0f, 1f, -1f), new(1f, 2f, 0f), new(1f, 0f, 0f)
        };
        private const float TightenReach = 0.5f;
        private const int TightenSteps = 6;

        private readonly List<Vector3> _points = new();
        private readonly List<float> _materials = new();
        private readonly List<Vector3> _remoteContacts = new();
        private readonly List<float> _remoteMaterials = new();

        private Vector3 _lastStart;
        private Vector3 _lastEnd;
        private float _lastFirstReel;
        private float _lastSecondReel;
        /// <summary>
        /// _climbTurn indexes ClimbBlends; one heading is used for every contact in a tick.
        /// </summary>
        private int _climbTurn;

        public IReadOnlyList<Vector3> Points => _points;
        public IReadOnlyList<float> Materials => _materials;
        /// <summary>
        /// Endpoints are not contacts, so a plain two-point path has 0.
        /// </summary>
        public int ContactCount => _points.Count < 2 ? 0 : _points.Count - 2;

        // Bumps whenever the contact set changes.
        public int Version { get; private set; }

        public bool IsFollowing { get; private set; }

        public void Update(
            Vector3 start, Vector3 end, RopeLengthState length, float radius,
            float deltaTime, IRopeObstacles obstacles)
        {
            // A missing path or an endpoint that jumps further than MaxEndJump restarts the
            // path as one straight span carrying the whole length.
            var discontinuous = _points.Count < 2 ||
                                Vector3.Distance(start, _lastStart) > MaxEndJump ||
                                Vector3.Distance(end, _lastEnd) > MaxEndJump;
            if (discontinuous)
                Begin(start, end, length);

            // Endpoints are overwritten before solving, so every step works against this tick's
            // ends.
            _points[0] = start;
            _points[_points.Count - 1] = end;

            if (IsFollowing)
                FollowRemote(length, deltaTime);
            else
                Simulate(length, radius, deltaTime, obstacles);

            // These are stored only after solving, because WrapStart and WrapEnd sweep from the
            // previous tick's endpoints to the current ones.
            _lastStart = start;
            _lastEnd = end;
            _lastFirstReel = length.FirstReel;
            _lastSecondReel = length.SecondReel;
        }

        // A following copy receives the leader's contact set and materials and tracks them
        // rather than solving any obstacle path locally.
        public void Follow(IReadOnlyList<Vector3> contacts, IReadOnlyList<float> materials)
        {
            // The leader's lists are copied, so the caller may reuse them.
            _remoteContacts.Clear();
            _remoteContacts.AddRange(contacts);
            _remoteMaterials.Clear();
            _remoteMaterials.AddRange(materials);
            IsFollowing = true;
        }

        public void Lead() => IsFollowing = false;

        public float Chord(int segment) => Vector3.Distance(_points[segment], _points[segment + 1]);

        /// <summary>
        /// For example, a chord of 5 counts as taut while its material is at most 5.05.
        /// </summary>
        public bool IsTaut(int segment) => _materials[segment] <= Chord(segment) * (1f + TautTolerance);

        public float PathLength()
        {
            var total = 0f;
            for (var i = 1; i < _points.Count; i++)
                total += Vector3.Distance(_points[i - 1], _points[i]);
            return total;
        }

        // The direction of the first leg from either endpoint, together with the path length.
        public bool TrySpan(bool fromStart, out RopeSpan span)
        {
            span = default;
            if (_points.Count < 2) return false;

            var last = _points.Count - 1;
            var from = fromStart ? _points[0] : _points[last];
            var along = fromStart ? _points[1] : _points[last - 1];
            var offset = along - from;
            var length = offset.Length();
            if (length < float.Epsilon) return false;

            span = new RopeSpan(offset / length, PathLength());
            return true;
        }

        public void Clear()
        {
            _points.Clear();
            _materials.Clear();
        }

        private void Simulate(RopeLengthState length, float radius, float deltaTime, IRopeObstacles obstacles)
        {
            // Reeling runs first, so later steps see this tick's materials. FlowSlack runs last,
            // over the final contact set.
            ApplyReel(length);
            Climb(radius, deltaTime, obstacles);
            Unwrap(radius, obstacles);
            WrapStart(radius, obstacles);
            WrapEnd(radius, obstacles);
            SeatLowerLip(radius, obstacles);
            FlowSlack(deltaTime);
        }

        // A changed contact set is taken over at once; an unchanged one eases toward the
        // leader's contacts. Materials are taken only when the leader's array fits the path,
        // otherwise the total is spread by chord length; the last piece absorbs any
        // difference from the total length.
        private void FollowRemote(RopeLengthState length, float deltaTime)
        {
            var start = _points[0];
            var end = _points[_points.Count - 1];

            // A different contact count replaces all contacts at once and bumps Version.
            if (ContactCount != _remoteContacts.Count)
            {
                _points.Clear();
                _points.Add(start);
                _points.AddRange(_remoteContacts);
                _points.Add(end);
                Version++;
            }
            else
            {
                // For example, dt 0.016 moves each contact 0.16 of the way to the leader's
                // position; a dt of 0.1 or more snaps it there.
                var ease = Math.Clamp(FollowRate * deltaTime, 0f, 1f);
                for (var i = 0; i < _remoteContacts.Count; i++)
                    _points[i + 1] = Vector3.Lerp(_points[i + 1], _remoteContacts[i], ease);
            }

            _materials.Clear();
            // The leader's materials fit only with one entry per chord, that is, point count minus
            // one.
            if (_remoteMaterials.Count == _points.Count - 1)
                _materials.AddRange(_remoteMaterials);
            else
                SpreadByChords(length.Total);
            var last = _materials.Count - 1;
            // The last piece is floored at MinMaterial, so the sum can exceed the total when that
            // piece cannot absorb a shortfall.
            _materials[last] = MathF.Max(_materials[last] + length.Total - Sum(), MinMaterial);
        }

        // Every contact with two taut legs tries to slide along one of the ClimbBlends
        // headings, taken in turn each tick; the move is kept only when CanClimb accepts it.
        private void Climb(float radius, float deltaTime, IRopeObstacles obstacles)
        {
            // Candidate moves are resolved with twice the radius, so the contact keeps clear of
            // the surface it slides on.
            var guard = radius * 2f;
            var tilt = ClimbBlends[_climbTurn];
            _climbTurn = (_climbTurn + 1) % ClimbBlends.Length;
            for (var i = 1; i < _points.Count - 1; i++)
            {
                if (!IsTaut(i - 1) || !IsTaut(i)) continue;
                var point = _points[i];
                var pull = Direction(point, _points[i - 1]) + Direction(point, _points[i + 1]);
                if (pull.LengthSquared() < float.Epsilon) continue;
                var direction = Vector3.Normalize(pull);
                // A pull that is straight up or down has no horizontal cross axis, so that contact
                // is skipped this tick.
                var across = Vector3.Cross(direction, Vector3.UnitY);
                if (across.LengthSquared() < float.Epsilon) continue;
                var heading = Vector3.Normalize(
                    direction * tilt.X + Vector3.UnitY * tilt.Y + Vector3.Normalize(across) * tilt.Z);
                var candidate = obstacles.Resolve(point, point + heading * ClimbSpeed * deltaTime, guard);
                if (CanClimb(i, point, candidate, pull.Length(), radius, obstacles))
                    _points[i] = candidate;
            }
        }

        // When the leg from the lower endpoint to its neighbouring contact is blocked, the
        // edge between them is found and seated there as a contact of its own; the contact
        // next to the lower endpoint is then tightened.
        private void SeatLowerLip(float radius, IRopeObstacles obstacles)
        {
            if (ContactCount == 0) return;
            var last = _points.Count - 1;
            // The lower endpoint is chosen; on a tie the start counts as lower.
            var startIsLower = _points[0].Y <= _points[last].Y;
            var end = startIsLower ? 0 : last;
            var lip = startIsLower ? 1 : last - 1;
            if (ContactCount < MaxContacts && TryFindLipEdge(_points[end], _points[lip], radius, obstacles, out var edge))
            {
                // The new contact goes between the lower endpoint and its neighbour.
                Split(startIsLower ? 1 : last, edge);
                // After the insert, lip indexes the new contact: index 1 at the start side, or the
                // point just before the end.
                lip = startIsLower ? 1 : _points.Count - 2;
            }

            Tighten(lip, radius, obstacles);
        }

        private bool TryFindLipEdge(
            Vector3 end, Vector3 lip, float radius, IRopeObstacles obstacles, out Vector3 edge)
        {
            edge = Vector3.Zero;
            if (!obstacles.TryHit(end, lip, radius, out _, out var normal)) return false;

            // The probe straight above the end must be clear; the edge lies between it and
            // the blocked leg.
            var clear = end + Vector3.UnitY * Vector3.Distance(end, lip);
            return !obstacles.TryHit(end, clear, radius, out _, out _) &&
                   TryFindEdge(end, clear, end, lip, radius, obstacles, out edge);
        }

        // A contact whose two legs are taut is pushed along its pull, as far as the seat
        // stays clear, unless the pull points downward.
        private void Tighten(int index, float radius, IRopeObstacles obstacles)
        {
            if (!IsTaut(index - 1) || !IsTaut(index)) return;
            var point = _points[index];
            var pull = Direction(point, _points[index - 1]) + Direction(point, _points[index + 1]);
            if (pull.LengthSquared() < float.Epsilon) return;
            var direction = Vector3.Normalize(pull);
            // A contact whose pull points downward is not tightened.
            if (direction.Y < 0f) return;

            // The farthest clear seat along the pull is found by bisection between the
            // contact and TightenReach.
            var low = 0f;
            var high = TightenReach;
            for (var i = 0; i < TightenSteps; i++)
            {
                var reach = (low + high) * 0.5f;
                if (IsSeatClear(index, point, point + direction * reach, radius, obstacles))
                    low = reach;
                else
                    high = reach;
            }

            if (low > 0f) _points[index] = point + direction * low;
        }

        // The move itself and both new legs must stay clear of the obstacles.
        private bool IsSeatClear(
            int index, Vector3 contact, Vector3 candidate, float radius, IRopeObstacles obstacles)
        {
            // The move is checked at twice the radius, and each leg at one radius.
            var guard = radius * 2f;
            return !obstacles.TryHit(contact, candidate, guard, out _, out _) &&
                   !obstacles.TryHit(_points[index - 1], candidate, radius, out _, out _) &&
                   !obstacles.TryHit(candidate, _points[index + 1], radius, out _, out _);
        }

        // Two conditions: the contact must rise and shorten its two legs enough to slide
        // against friction, and both new legs must stay clear of the obstacles.
        private bool CanClimb(
            int index, Vector3 contact, Vector3 candidate, float pull, float radius, IRopeObstacles obstacles)
        {
            var moved = Vector3.Distance(contact, candidate);
            if (moved < float.Epsilon || candidate.Y < contact.Y) return false;

            // sliding is how much the two legs shorten per unit of movement. For example, pull 1.6
            // and sliding 0.8 give vertical ≈ 1.386; since 0.8 > 0.36·1.386 ≈ 0.50, the move
            // climbs.
            var sliding = (SpanThrough(index, contact) - SpanThrough(index, candidate)) / moved;
            var vertical = MathF.Sqrt(MathF.Max(pull * pull - sliding * sliding, 0f));
            if (sliding <= ClimbFriction * vertical) return false;

            // Legs are checked at half the radius here, which is looser than in IsSeatClear.
            var guard = radius * ClimbClearance;
            return !obstacles.TryHit(_points[index - 1], candidate, guard, out _, out _) &&
                   !obstacles.TryHit(candidate, _points[index + 1], guard, out _, out _);
        }

        /// <summary>
        /// A zero-length path splits the total evenly across the chords.
        /// </summary>
        private void SpreadByChords(float total)
        {
            var length = PathLength();
            for (var i = 0; i < _points.Count - 1; i++)
                _materials.Add(
                    length < float.Epsilon
                        ? total / (_points.Count - 1)
                        : total * Chord(i) / length);
        }

        private void Begin(Vector3 start, Vector3 end, RopeLengthState length)
        {
            _points.Clear();
            _materials.Clear();
            _points.Add(start);
            _points.Add(end);
            _materials.Add(length.Total);
            _lastStart = start;
            _lastEnd = end;
            _lastFirstReel = length.FirstReel;
            _lastSecondReel = length.SecondReel;
            Version++;
        }

        private void ApplyReel(RopeLengthState length)
        {
            var last = _materials.Count - 1;
            // A rise in FirstReel removes material from the first piece (the first actor's end)
            // and spills toward the end. A rise in SecondReel removes from the last piece and
            // spills toward the start. A fall in either adds to that piece.
            Take(0, 1, length.FirstReel - _lastFirstReel);
            Take(last, -1, length.SecondReel - _lastSecondReel);
            _lastFirstReel = length.FirstReel;
            _lastSecondReel = length.SecondReel;

            // Whatever difference the two reels left between the total and the summed
            // materials is corrected from the last piece.
            var reconcile = length.Total - Sum();
            // reconcile is total minus sum, so a shortfall adds material to the last piece and a
            // surplus removes it.
            if (MathF.Abs(reconcile) > TautTolerance) Take(last, -1, -reconcile);
        }

        // A negative amount adds material to the segment; a positive one removes it down to
        // the segment's floor and spills over to the next segments in the inward direction.
        private void Take(int segment, int inward, float amount)
        {
            if (amount < 0)
            {
                _materials[segment] -= amount;
                return;
            }

            // No piece drops below MinMaterial; any amount left once every piece is at its floor
            // is discarded.
            for (var i = segment; i >= 0 && i < _materials.Count && amount > 0f; i += inward)
            {
                var removable = MathF.Min(amount, MathF.Max(_materials[i] - MinMaterial, 0f));
                _materials[i] -= removable;
                amount -= removable;
            }
        }

        // Slack redistribution across each joint with a slack side: the two material pieces'
        // sum is eased toward a split in proportion to their chords.
        private void FlowSlack(float deltaTime)
        {
            // For example, dt 0.016 moves 0.064 of the gap to the target split per tick; a dt of
            // 0.25 or more jumps straight to it.
            var flow = Math.Clamp(SlackFlowRate * deltaTime, 0f, 1f);
            for (var i = 1; i < _points.Count - 1; i++)
            {
                var before = i - 1;
                if (IsTaut(before) && IsTaut(i)) continue;
                var firstChord = Chord(before);
                var secondChord = Chord(i);
                var totalChord = firstChord + secondChord;
                if (totalChord < float.Epsilon) continue;
                var sum = _materials[before] + _materials[i];
                // For example, chords 3 and 1 sharing 6 of material aim for 4.5 and 1.5. The
                // pair's sum is unchanged.
                var target = sum * firstChord / totalChord;
                var moved = (target - _materials[before]) * flow;
                _materials[before] += moved;
                _materials[i] -= moved;
            }
        }

        private void Unwrap(float radius, IRopeObstacles obstacles)
        {
            var i = 1;
            while (i < _points.Count - 1)
            {
                // A contact stays while the straight line between its neighbours is blocked.
                if (obstacles.TryHit(_points[i - 1], _points[i + 1], radius, out _, out _))
                {
                    i++;
                    continue;
                }

                // The contact's material merges into the previous piece, so the total is kept.
                _materials[i - 1] += _materials[i];
                _materials.RemoveAt(i);
                _points.RemoveAt(i);
                Version++;
                // The scan restarts after each removal, because a removal gives its neighbours new
                // neighbours.
                i = 1;
            }
        }

        private void WrapStart(float radius, IRopeObstacles obstacles)
        {
            // Wrapping stops at MaxContacts, when no edge is found, or when the edge is crowded.
            while (ContactCount < MaxContacts)
            {
                // The sweep starts at the previous start and its previous aim; with no contacts,
                // that aim is the previous end.
                var aimedAt = ContactCount == 0 ? _lastEnd : _points[1];
                if (!TryFindEdge(_lastStart, aimedAt, _points[0], _points[1], radius, obstacles, out var edge) ||
                    IsCrowded(edge, 0, 1, radius))
                    return;
                Split(1, edge);
            }
        }

        private void WrapEnd(float radius, IRopeObstacles obstacles)
        {
            while (ContactCount < MaxContacts)
            {
                var last = _points.Count - 1;
                if (!TryFindEdge(_points[last - 1], _lastEnd, _points[last - 1], _points[last], radius, obstacles,
                        out var edge) ||
                    IsCrowded(edge, last - 1, last, radius))
                    return;
                Split(last, edge);
            }
        }

        private void Split(int index, Vector3 contact)
        {
            var before = index - 1;
            var firstLength = Vector3.Distance(_points[before], contact);
            var secondLength = Vector3.Distance(contact, _points[index]);
            var material = _materials[before];
            var total = firstLength + secondLength;
            // For example, material 6 split at legs 1 and 2 gives 2 and 4; zero-length legs split
            // it in half.
            var share = total < float.Epsilon ? 0.5f : firstLength / total;

            _points.Insert(index, contact);
            _materials[before] = material * share;
            _materials.Insert(index, material * (1f - share));
            Version++;
        }

        // Bisection to the old/new obstacle-hit boundary, then a clearance push of twice
        // the radius.
        private bool TryFindEdge(
            Vector3 oldFrom, Vector3 oldTo, Vector3 from, Vector3 to,
            float radius, IRopeObstacles obstacles, out Vector3 contact)
        {
            contact = Vector3.Zero;
            if (!obstacles.TryHit(from, to, radius, out var hit, out var normal)) return false;

            var outward = normal;
            // If the old leg was already blocked, the current hit's normal is used. Otherwise ten
            // halvings find the first blocked sweep fraction to within 1/1024.
            if (!obstacles.TryHit(oldFrom, oldTo, radius, out _, out _))
            {
                var low = 0f;
                var high = 1f;
                for (var i = 0; i < EdgeSearchSteps; i++)
                {
                    var middle = (low + high) * 0.5f;
                    if (obstacles.TryHit(
                            Vector3.Lerp(oldFrom, from, middle),
                            Vector3.Lerp(oldTo, to, middle), radius, out var nearHit, out var nearNormal))
                    {
                        high = middle;
                        hit = nearHit;
                        normal = nearNormal;
                    }
                    else
                    {
                        low = middle;
                    }
                }

                var offset = ClosestOnSegment(
                                 Vector3.Lerp(oldFrom, from, low),
                                 Vector3.Lerp(oldTo, to, low), hit) - hit;
                // The push points from the hit toward the last clear leg, falling back to the hit
                // normal when that leg touches the hit.
                outward = offset.LengthSquared() > float.Epsilon ? Vector3.Normalize(offset) : normal;
            }

            var candidate = hit + outward * (radius * ContactLift);
            contact = obstacles.Resolve(candidate, candidate, radius * 2f);
            return true;
        }

        private bool IsCrowded(Vector3 contact, int before, int after, float radius)
        {
            // New contacts closer than twice the radius to either neighbour are refused, which
            // also ends the wrap loop.
            var gap = radius * MinGap;
            return Vector3.Distance(contact, _points[before]) < gap ||
                   Vector3.Distance(contact, _points[after]) < gap;
        }

        private float Sum()
        {
            var total = 0f;
            foreach (var material in _materials) total += material;
            return total;
        }

        // Just the two legs joining a contact, not the whole path.
        private float SpanThrough(int contact, Vector3 position) =>
            Vector3.Distance(_points[contact - 1], position) +
            Vector3.Distance(position, _points[contact + 1]);

        private static Vector3 Direction(Vector3 from, Vector3 to)
        {
            var offset = to - from;
            return offset.LengthSquared() < float.Epsilon ? Vector3.Zero : Vector3.Normalize(offset);
        }

        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 point)
        {
            var span = b - a;
            var lengthSquared = span.LengthSquared();
            if (lengthSquared < float.Epsilon) return a;
            var amount = Math.Clamp(Vector3.Dot(point - a, span) / lengthSquared, 0f, 1f);
            return a + span * amount;
        }
    }
}
