// Stand-in for the Azure fabric starting the worker role: OnStart, then Run.
namespace RoleHost
{
    class Program
    {
        static void Main()
        {
            var role = new ThumbnailGenerator.WorkerRole();
            if (role.OnStart())
                role.Run();
        }
    }
}
