// Stand-in for Unity.Collections and Unity.Jobs, written from NetSession.cs's calls: managed arrays and
// byte streams in place of native memory; jobs run at once, so a JobHandle has nothing left to wait for.
using System;
using System.IO;

namespace Unity.Collections
{
    public enum Allocator { Temp }

    public enum NativeArrayOptions { UninitializedMemory }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal T[] Items;

        public NativeArray(T[] array, Allocator allocator)
        {
            Items = (T[])array.Clone();
        }

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options)
        {
            Items = new T[length];
        }

        public T[] ToArray() => (T[])Items.Clone();

        public void Dispose()
        {
        }
    }

    // Builds one message; NetworkDriver.EndSend sends it whole.
    public struct DataStreamWriter
    {
        internal MemoryStream Buffer;
        internal int Capacity, Connection;
        internal bool Failed;

        bool Write(byte[] bytes)
        {
            // Like Unity, a message that outgrows the payload capacity fails rather than being cut.
            if (Buffer == null || Buffer.Length + bytes.Length > Capacity)
            {
                Failed = true;
                return false;
            }
            Buffer.Write(bytes, 0, bytes.Length);
            return true;
        }

        public bool WriteInt(int value) => Write(BitConverter.GetBytes(value));

        public bool WriteBytes(NativeArray<byte> data) => Write(data.Items);
    }

    // Reads one received message from the front; reading past its end yields zeros, as Unity does.
    public struct DataStreamReader
    {
        internal byte[] Data;
        int at;

        internal DataStreamReader(byte[] data)
        {
            Data = data;
            at = 0;
        }

        public int ReadInt()
        {
            if (Data == null || at + 4 > Data.Length) return 0;
            at += 4;
            return BitConverter.ToInt32(Data, at - 4);
        }

        public void ReadBytes(NativeArray<byte> into)
        {
            int n = Math.Min(into.Items.Length, Data == null ? 0 : Data.Length - at);
            if (n > 0) Array.Copy(Data, at, into.Items, 0, n);
            at += into.Items.Length;
        }
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete()
        {
        }
    }
}
