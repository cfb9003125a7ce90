// Stand-in for Unity's UnityWebRequestAsyncOperation (what SendWebRequest returns; done when the request ends).
namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }
}
