/*
 * Stand-in for the game's platform layer, Splatform (host program): the local user's platform id,
 * "Steam_<id>" here, which the runner sets from --id.
 */
namespace Splatform
{
    public readonly struct PlatformUserID
    {
        private readonly string _id;

        public PlatformUserID(string id) => _id = id;

        public static PlatformUserID None => default;

        public bool IsValid => !string.IsNullOrEmpty(_id);

        public override string ToString() => _id ?? "";
    }

    public class LocalUser
    {
        public PlatformUserID PlatformUserID;
    }

    public class DistributionPlatform
    {
        public LocalUser LocalUser = new();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform = new();
    }
}
