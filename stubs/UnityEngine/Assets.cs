// Stand-in for the Unity engine's Addressables package (UnityEngine.AddressableAssets, ResourceManagement):
// loads complete on a later frame from a key-to-asset table that the game stand-in fills.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>The game's addressable assets by key (the game stand-in fills it).</summary>
        public static readonly Dictionary<string, Object> Catalog = new Dictionary<string, Object>();
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            var op = new Operation { readyFrame = Time.frameCount + 1 };
            op.result = key != null && Catalog.TryGetValue(key.ToString(), out var asset) && asset is T ? asset : null;
            return new AsyncOperationHandle<T>(op);
        }
        public static void Release(AsyncOperationHandle handle) => handle.op.released = true;
        public static void Release<T>(AsyncOperationHandle<T> handle) where T : Object => handle.op.released = true;
    }

    public class AssetReference
    {
        readonly string key;
        public AssetReference(string guid) { key = guid ?? ""; }
        public object RuntimeKey => key;
        /// <summary>
        /// This stub accepts any non-empty key, whereas Addressables requires the runtime key to
        /// parse as a GUID.
        /// </summary>
        public bool RuntimeKeyIsValid() => key.Length > 0;
    }

    public class AssetReferenceT<T> : AssetReference where T : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class Operation
    {
        internal int readyFrame; internal Object result; internal bool released;
        internal bool Done => !released && Time.frameCount >= readyFrame;
    }

    public struct AsyncOperationHandle
    {
        internal readonly Operation op;
        internal AsyncOperationHandle(Operation op) { this.op = op; }
        public bool IsValid() => op != null && !op.released;
        public bool IsDone => op.Done;
        public object Result => op.Done ? op.result : null;
        public AsyncOperationStatus Status => !op.Done ? AsyncOperationStatus.None : op.result ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
    }

    public struct AsyncOperationHandle<T> where T : Object
    {
        internal readonly Operation op;
        internal AsyncOperationHandle(Operation op) { this.op = op; }
        public bool IsValid() => op != null && !op.released;
        public bool IsDone => op.Done;
        public T Result => op.Done ? (T)op.result : null;
        public AsyncOperationStatus Status => !op.Done ? AsyncOperationStatus.None : op.result ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public T WaitForCompletion() { op.readyFrame = 0; return Result; }
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<T> h) => new AsyncOperationHandle(h.op);
    }
}
