/*
 * Turns link and end updates into custom room properties, and routes incoming room properties back
 * to the registry and sweeper by key prefix. Every write goes through Send, which does nothing
 * outside a room and can carry an expected value. Deletions write null with the old payload as the
 * expected value, so Photon applies them only if the key has not changed in the meantime. Keys
 * containing the local-only marker are never published, and the host's max length travels under
 * its own key as an invariant-culture string.
 */
using System.Globalization;
using ExitGames.Client.Photon;
using Photon.Pun;
using Velvinex.Core.Data;
using Velvinex.Core.Links;

namespace Velvinex.Plugin.Network
{
    /// <summary>
    /// Maps the registry's publish calls onto custom room properties, with Photon delete
    /// tombstones. Knows nothing about items, inventories or prefabs.
    /// </summary>
    public sealed class PhotonLinkTransport : ILinkTransport
    {
        public const string MaxLengthKey = "rkb.cfg.maxLength";

        private const string LocalOnlyMarker = "-";

        private readonly LinkPayloadCodec _codec = new LinkPayloadCodec();

        public bool EchoesOwnUpdates
        {
            get
            {
                // True only online, in a room that broadcasts property changes to every client
                // including the sender, so this client receives its own writes back through the
                // property callback.
                return PhotonNetwork.InRoom &&
                       !PhotonNetwork.OfflineMode &&
                       PhotonNetwork.CurrentRoom.BroadcastPropertiesChangeToAll;
            }
        }

        public void Publish(LinkUpdate update)
        {
            if (IsLocalOnly(update.Key))
            {
                return;
            }

            Send(update.Key, _codec.EncodeLink(update), null);
        }

        /// <summary>
        /// Publishes one end's held state. Local-only is refused before it reaches Photon.
        /// </summary>
        public void PublishEnd(EndUpdate update)
        {
            if (IsLocalOnly(update.Key))
            {
                return;
            }

            Send(update.Key, _codec.EncodeEnd(update.State), null);
        }

        public void DeleteIfUnchanged(LinkUpdate expected)
        {
            // The link key is deleted only if it still holds exactly this encoded update. Any
            // rewrite with a different payload makes the delete fail.
            Send(expected.Key, null, new Hashtable { { expected.Key, _codec.EncodeLink(expected) } });

            // The two end keys are built from the parsed actors, one per side. If the key does not
            // parse, they are left alone.
            if (!LinkKeys.TryParse(expected.Key, out int a, out int b))
            {
                return;
            }

            DeleteEndIfUnchanged(LinkKeys.BuildEnd(a, b, a));
            DeleteEndIfUnchanged(LinkKeys.BuildEnd(a, b, b));
        }

        public void PublishMaxLength(float maxLength)
        {
            // Uses the round-trip format with the invariant culture so every client parses back
            // the same float whatever its locale. For example, 12.5 is sent as "12.5" and never as
            // "12,5".
            Send(
                MaxLengthKey,
                maxLength.ToString("R", CultureInfo.InvariantCulture),
                null);
        }

        public bool TryReadMaxLength(ExitGames.Client.Photon.Hashtable properties, out float maxLength)
        {
            maxLength = 0f;
            // Returns false with 0 when the key is absent or not a string, so an update without
            // the setting leaves the current max length unchanged.
            return properties[MaxLengthKey] is string payload &&
                   float.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out maxLength);
        }

        /// <summary>Hands one room-properties payload to the registry and sweeper.</summary>
        public void Dispatch(
            ExitGames.Client.Photon.Hashtable properties,
            LinkRegistry registry,
            UntiedKeySweeper sweeper,
            float now)
        {
            foreach (System.Collections.DictionaryEntry entry in properties)
            {
                if (!(entry.Key is string key))
                {
                    continue;
                }

                // Null both for a deleted key and for a value that is not a string.
                string payload = entry.Value as string;

                if (key.StartsWith("rkb.link."))
                {
                    DispatchLink(key, payload, registry, sweeper, now);
                }
                else if (key.StartsWith("rkb.end.") &&
                         _codec.TryDecodeEnd(key, payload, out EndUpdate update))
                {
                    registry.ReceiveEnd(update);
                }
            }
        }

        private void DispatchLink(string key, string payload, LinkRegistry registry, UntiedKeySweeper sweeper, float now)
        {
            // A null payload means the link key was deleted, so the sweeper stops tracking its
            // age.
            if (payload is null)
            {
                sweeper.Forget(key);
                return;
            }

            if (!_codec.TryDecodeLink(key, payload, out LinkUpdate update))
            {
                return;
            }

            sweeper.Observe(update, now);
            registry.Receive(update);
        }

        private void DeleteEndIfUnchanged(string endKey)
        {
            // The value read here becomes the expected value, so a concurrent rewrite of the end
            // key cancels the delete. Outside a room there is nothing to read, so nothing is deleted.
            if (PhotonNetwork.CurrentRoom?.CustomProperties[endKey] is string payload)
            {
                Send(endKey, null, new ExitGames.Client.Photon.Hashtable { { endKey, payload } });
            }
        }

        private bool IsLocalOnly(string key) => key.Contains(LocalOnlyMarker);

        private void Send(string key, string value, ExitGames.Client.Photon.Hashtable expected)
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            Hashtable properties = new Hashtable { { key, value } };
            PhotonNetwork.CurrentRoom.SetCustomProperties(properties, expected);
        }
    }
}
