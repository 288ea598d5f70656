// Stand-in for the host game's networking: packages, their binary writer and reader, the package
// manager and the connection manager. SendPackage really writes the package into bytes and keeps
// them in Outbox; the host carries them to the other side, where Receive reads them back into a
// package that runs ProcessPackage in that side's world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class PooledBinaryWriter : BinaryWriter
{
    public PooledBinaryWriter(Stream output) : base(output) { }
}

public class PooledBinaryReader : BinaryReader
{
    public PooledBinaryReader(Stream input) : base(input) { }
}

public class ClientInfo
{
    public int entityId;
}

public abstract class NetPackage
{
    /// <summary>The client that sent this package; set on the receiving side.</summary>
    public ClientInfo Sender { get; set; }

    // The header names the package type, so the other side knows what to read.
    public virtual void write(PooledBinaryWriter _writer) => _writer.Write(GetType().FullName);

    public abstract void read(PooledBinaryReader _reader);
    public abstract int GetLength();
    public abstract void ProcessPackage(World _world, GameManager _callbacks);
}

public static class NetPackageManager
{
    public static T GetPackage<T>() where T : NetPackage, new() => new T();

    internal static NetPackage Create(string typeName)
    {
        Type type = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType(typeName, false)).FirstOrDefault(t => t != null);
        return type == null ? null : (NetPackage)Activator.CreateInstance(type);
    }
}

public class SentPackage
{
    public byte[] Data;
    /// <summary>The entity whose client does not get it; -1 for none.</summary>
    public int AllButEntityId = -1;
    /// <summary>Only clients within Range of this entity get it; -1 for all.</summary>
    public int RangeOfEntityId = -1;
    public int Range;
}

public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    public bool IsServer { get; set; }

    /// <summary>Packages written by SendPackage, for the host to deliver.</summary>
    public readonly List<SentPackage> Outbox = new List<SentPackage>();

    // From a client to the server.
    public void SendPackage(NetPackage _package) => Outbox.Add(new SentPackage { Data = Write(_package) });

    // From the server to the clients that the arguments pick.
    public void SendPackage(NetPackage _package, bool _onlyClientsAttachedToAnEntity, int _attachedToEntityId,
        int _allButAttachedToEntityId, int _entitiesInRangeOfEntity, Vector3? _entitiesInRangeOfWorldPos, int _range,
        bool _onlyClientsNotAttachedToAnEntity)
    {
        Outbox.Add(new SentPackage
        {
            Data = Write(_package),
            AllButEntityId = _allButAttachedToEntityId,
            RangeOfEntityId = _entitiesInRangeOfEntity,
            Range = _range
        });
    }

    private static byte[] Write(NetPackage package)
    {
        using (var stream = new MemoryStream())
        using (var writer = new PooledBinaryWriter(stream))
        {
            package.write(writer);
            writer.Flush();
            return stream.ToArray();
        }
    }

    /// <summary>Reads bytes from the other side into their package and processes it in this world.</summary>
    public static NetPackage Receive(byte[] data, ClientInfo sender, World world)
    {
        using (var reader = new PooledBinaryReader(new MemoryStream(data)))
        {
            NetPackage package = NetPackageManager.Create(reader.ReadString());
            if (package == null) return null;
            package.read(reader);
            package.Sender = sender;
            package.ProcessPackage(world, GameManager.Instance);
            return package;
        }
    }
}
