namespace Velvinex.Core.Data
{
    public interface ILinkTransport
    {
        /// <summary>
        /// True when this client's own link writes come back to it through the registry.
        /// </summary>
        bool EchoesOwnUpdates { get; }

        void Publish(LinkUpdate update);

        void PublishEnd(EndUpdate update);
    }
}
