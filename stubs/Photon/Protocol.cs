// Stand-in for Photon's wire serializer (not Photon's code): a binary form with a type byte per value.
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    // The types sent: byte 'b', int 'i', string 's', Vector3 'V', Quaternion 'Q', object[] 'z'.
    public static class Protocol
    {
        public static byte[] Serialize(object obj)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8)) Write(w, obj);
            return ms.ToArray();
        }

        public static object Deserialize(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                object o = Read(r);
                if (r.BaseStream.Position != data.Length) throw new InvalidDataException("Protocol: trailing bytes");
                return o;
            }
        }

        static void Write(BinaryWriter w, object o)
        {
            switch (o)
            {
                case byte b: w.Write((byte)'b'); w.Write(b); break;
                case int i: w.Write((byte)'i'); w.Write(i); break;
                case string s: w.Write((byte)'s'); w.Write(s); break;
                case Vector3 v: w.Write((byte)'V'); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                case Quaternion q: w.Write((byte)'Q'); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
                case object[] a: w.Write((byte)'z'); w.Write(a.Length); foreach (var e in a) Write(w, e); break;
                // Only the six types above go through here, and anything else, null included,
                // throws. Photon's own serializer also carries null, bool, float and further
                // types.
                default: throw new ArgumentException("Protocol: cannot serialize type " + o?.GetType().FullName);
            }
        }

        static object Read(BinaryReader r)
        {
            char t = (char)r.ReadByte();
            switch (t)
            {
                case 'b': return r.ReadByte();
                case 'i': return r.ReadInt32();
                case 's': return r.ReadString();
                case 'V': return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case 'Q': return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case 'z':
                    var a = new object[r.ReadInt32()];
                    for (int i = 0; i < a.Length; i++) a[i] = Read(r);
                    return a;
                default: throw new InvalidDataException("Protocol: unknown type byte " + (int)t);
            }
        }
    }
}
