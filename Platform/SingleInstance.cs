using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using Tmds.DBus.Protocol;

namespace TorveTra.Platform
{
    // Keeps one instance per session by owning a bus name; later launches hand
    // their command to the one that owns it.
    public sealed class SingleInstance : IPathMethodHandler
    {
        const string ObjectPath = "/com/belsarel/TorveTra";
        const string Interface = "com.belsarel.TorveTra";

        Action<string> _command;

        // Claims the name, or returns null when another instance has it already.
        public static async Task<SingleInstance> TryClaimAsync(Action<string> onCommand)
        {
            var connection = Bus.Session;
            var instance = new SingleInstance { _command = onCommand };
            connection.AddMethodHandler(instance);
            if (await connection.TryRequestNameAsync(Interface, RequestNameOptions.None))
                return instance;
            connection.RemoveMethodHandler(ObjectPath);
            return null;
        }

        // Passes a later launch's command to the running instance.
        public static Task SendAsync(string command)
        {
            return Bus.CallAsync(Interface, ObjectPath, Interface, "Command", "s",
                (ref MessageWriter writer) => writer.WriteString(command));
        }

        public string Path => ObjectPath;
        public bool HandlesChildPaths => false;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            Message request = context.Request;
            if (request.InterfaceAsString == Interface
                && request.MemberAsString == "Command" && request.SignatureAsString == "s")
            {
                string command = request.GetBodyReader().ReadString();
                // Handed to the UI thread only once the application is running.
                if (Avalonia.Application.Current != null)
                    Dispatcher.UIThread.Post(() => _command?.Invoke(command));
                using var reply = context.CreateReplyWriter(null);
                context.Reply(reply.CreateMessage());
            }
            else context.ReplyUnknownMethodError();
            return ValueTask.CompletedTask;
        }

    }
}
