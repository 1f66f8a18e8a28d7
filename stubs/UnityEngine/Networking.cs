// Stand-in for the Unity engine's UNET networking: a single host that is the server, spawning, and a writer/reader of real bytes.
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // Tests set this to false to run as a client.
        public static bool active { get; set; } = true;
        /// <summary>
        /// Spawn does nothing in this stub, unlike Unity's NetworkServer.Spawn, which creates the
        /// object on connected clients.
        /// </summary>
        public static void Spawn(GameObject obj) { }
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public class NetworkBehaviour : MonoBehaviour { }

    public sealed class NetworkIdentity : MonoBehaviour { }

    public class NetworkTransform : NetworkBehaviour
    {
        public enum TransformSyncMode { SyncNone, SyncTransform, SyncRigidbody2D, SyncRigidbody3D, SyncCharacterController }
        public TransformSyncMode transformSyncMode { get; set; }
        public float sendInterval { get; set; } = .1f;
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(bool value) => writer.Write(value);
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }
        public bool ReadBoolean() => reader.ReadBoolean();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}
