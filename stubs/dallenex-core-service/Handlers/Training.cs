// Stand-in for the maker's core service: requests of this area, registered by Program.Main.
namespace CoreService;

public static class TrainingRequests
{
    public static void Register()
    {
    }
}
