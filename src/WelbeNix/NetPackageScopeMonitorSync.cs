/*
 * Network message carrying one seat's scope or monitor camera state (yaw, pitch, field of view,
 * zoom distance) for a vehicle. On the server, ProcessPackage replaces the seat number with the
 * seat the sender actually occupies and sends a rebuilt copy out through the connection manager;
 * on a remote client it hands the values to VehicleCameraCycle. write and read must use the same
 * field order and sizes, which GetLength also sums.
 */
using System;
using UnityEngine.Scripting;

namespace WelbeNix
{
    [Preserve]
    public class NetPackageScopeMonitorSync : NetPackage
    {
        private int vehicleId;
        private int seat;
        private float yaw;
        private float pitch;
        private float fov;
        private float zoomDistance;

        public NetPackageScopeMonitorSync Setup(int vehicleId, int seat, float yaw, float pitch, float fov, float zoomDistance)
        {
            this.vehicleId = vehicleId;
            this.seat = seat;
            this.yaw = yaw;
            this.pitch = pitch;
            this.fov = fov;
            this.zoomDistance = zoomDistance;
            return this;
        }

        public override void write(PooledBinaryWriter w)
        {
            base.write(w);
            WriteInt32(w, vehicleId);
            // The seat goes out as a single byte, so only values 0 to 255 survive; read widens it
            // back to int.
            WriteBytes(w, new[] { (byte)seat });
            WriteSingle(w, yaw);
            WriteSingle(w, pitch);
            WriteSingle(w, fov);
            WriteSingle(w, zoomDistance);
        }

        /// <summary>
        /// Finds a byte-array write method on the writer's runtime type by reflection: a
        /// Write(byte[]) overload if present, otherwise ReadWrite(byte[], int, int) over the whole
        /// array. If neither exists the bytes are dropped without any error.
        /// </summary>
        private static void WriteBytes(PooledBinaryWriter w, byte[] bytes)
        {
            if (w == null || bytes == null) return;
            var wt = w.GetType();
            var mw = wt.GetMethod("Write", new Type[] { typeof(byte[]) });
            if (mw != null) { mw.Invoke(w, new object[] { bytes }); return; }
            var mrw = wt.GetMethod("ReadWrite", new Type[] { typeof(byte[]), typeof(int), typeof(int) });
            if (mrw != null) { mrw.Invoke(w, new object[] { bytes, 0, bytes.Length }); }
        }

        private static void WriteInt32(PooledBinaryWriter w, int value)
        {
            WriteBytes(w, BitConverter.GetBytes(value));
        }

        private static void WriteSingle(PooledBinaryWriter w, float value)
        {
            WriteBytes(w, BitConverter.GetBytes(value));
        }

        public override void read(PooledBinaryReader r)
        {
            vehicleId = r.ReadInt32();
            seat = r.ReadByte();
            yaw = r.ReadSingle();
            pitch = r.ReadSingle();
            fov = r.ReadSingle();
            zoomDistance = r.ReadSingle();
        }

        public override int GetLength()
        {
            // A 4-byte int, a 1-byte seat and four 4-byte floats: 4 + 1 + 16 = 21 bytes.
            return 4 + 1 + 4 + 4 + 4 + 4;
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            if (world == null) return;
            if (!(world.GetEntity(vehicleId) is EntityVehicle vehicle)) return;
            var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // Only a server that is not itself a remote client rewrites and sends the package;
            // every other peer takes the else branch.
            if (cm != null && cm.IsServer && !world.IsRemote())
            {
                ClientInfo senderInfo = null;
                // Reading Sender may throw; any failure or missing sender drops the package.
                try { senderInfo = Sender; } catch { senderInfo = null; }
                if (senderInfo == null) return;
                var senderEntity = world.GetEntity(senderInfo.entityId) as EntityPlayer;
                if (senderEntity == null) return;

                // Scans every attach slot for the sender; if the sender is not seated in this
                // vehicle, -1 remains and the package is dropped, so the seat value written by the
                // client is always replaced before sending.
                int sendersSeat = -1;
                try
                {
                    int count = vehicle.GetAttachMaxCount();
                    for (int i = 0; i < count; i++)
                    {
                        var ent = vehicle.GetAttached(i);
                        if (ent != null && ent.entityId == senderEntity.entityId) { sendersSeat = i; break; }
                    }
                }
                catch { sendersSeat = -1; }
                if (sendersSeat < 0) return;
                seat = sendersSeat;

                try
                {
                    var outPkg = NetPackageManager.GetPackage<NetPackageScopeMonitorSync>().Setup(vehicleId, seat, yaw, pitch, fov, zoomDistance);
                    // A fresh pooled package is built with the corrected seat instead of
                    // forwarding this instance; send failures are swallowed.
                    cm.SendPackage(outPkg, false, -1, senderInfo.entityId, vehicleId, null, 120, false);
                }
                catch { }
            }
            else
            {
                // A non-remote peer that is not the server ignores the package.
                if (!world.IsRemote()) return;
                VehicleCameraCycle.ReceiveScopeMonitorSync(vehicleId, seat, yaw, pitch, fov, zoomDistance);
            }
        }
    }
}
