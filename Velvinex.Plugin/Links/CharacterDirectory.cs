/*
 * Caches non-bot characters by their Photon actor number, rebuilt in full by Refresh. TryFind
 * reads the cache, so it answers as of the last Refresh. A character destroyed since then compares
 * equal to null and is rejected.
 */
using System.Collections.Generic;

namespace Velvinex.Plugin.Links
{
    public sealed class CharacterDirectory
    {
        private readonly Dictionary<int, Character> _byActor = new Dictionary<int, Character>();

        public int LocalActor
        {
            get { return Character.localCharacter != null ? ActorOf(Character.localCharacter) : 0; }
        }

        public void Refresh()
        {
            // Clearing first drops players who left; if two characters share an actor, the later
            // one in the list wins.
            _byActor.Clear();
            foreach (Character character in Character.AllCharacters)
            {
                if (character == null || character.isBot)
                {
                    continue;
                }
                int actor = ActorOf(character);
                if (actor != 0)
                {
                    _byActor[actor] = character;
                }
            }
        }

        public bool TryFind(int actor, out Character result)
        {
            return _byActor.TryGetValue(actor, out result) && result != null;
        }

        public static int ActorOf(Character character)
        {
            // 0 means no actor: it is returned for a view without an owner, and LocalActor also
            // gives it when there is no local character.
            return character.photonView.Owner != null ? character.photonView.Owner.ActorNumber : 0;
        }

        public bool IsActive(Character character)
        {
            return !character.data.dead;
        }
    }
}
