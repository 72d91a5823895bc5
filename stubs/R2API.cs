// Plain stand-in for the networking mod (R2API.Networking): one process is server and client, so a
// message sent to the server is handled at once.
namespace R2API.Networking {
    public enum NetworkDestination { Server = 2 }
}

namespace R2API.Networking.Interfaces {
    public interface INetMessage { void OnReceived(); }

    public static class NetMessageExtensions {
        public static void Send(this INetMessage message, NetworkDestination destination) => message.OnReceived();
    }
}
