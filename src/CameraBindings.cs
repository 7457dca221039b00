namespace FahrerApp;

// SKELETON: replaced by the CameraBindings helper.
internal static class CameraBindings
{
    internal static bool Install(string path) => throw new NotImplementedException();
}
