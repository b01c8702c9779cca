// Stand-in for Unity's Addressables package. The stand-in has no asset catalog, so every
// load completes with nothing.
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        public TObject WaitForCompletion() => default;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => new AsyncOperationHandle<TObject>();
    }
}
