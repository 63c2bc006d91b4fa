namespace AdvancedWard
{
    internal sealed class WardPanel
    {
        internal bool IsOpen;
        internal PrivateArea Ward;
        internal bool Open(PrivateArea ward, bool isCreator) => false;
        internal void Close() { }
        internal void Destroy() { }
        internal void EveryFrame() { }
        internal void Update() { }
    }
}
