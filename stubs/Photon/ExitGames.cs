// Stand-in for Photon: the ExitGames.Client.Photon types the in-process room passes around.
namespace ExitGames.Client.Photon
{
    /// <summary>Missing keys read as null; enumerates DictionaryEntry.</summary>
    public class Hashtable : System.Collections.Hashtable
    {
        /// <summary>Applies changes (a null value deletes the key) and returns a copy of them.</summary>
        internal Hashtable Merge(Hashtable changes)
        {
            Hashtable copy = new Hashtable();
            foreach (System.Collections.DictionaryEntry entry in changes)
            {
                copy[entry.Key] = entry.Value;
                if (entry.Value == null)
                {
                    Remove(entry.Key);
                }
                else
                {
                    this[entry.Key] = entry.Value;
                }
            }

            return copy;
        }
    }

    public class EventData
    {
        public byte Code { get; internal set; }
        public object CustomData { get; internal set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}
