// Stand-in for the outside common library's singleton: one shared instance of T per process.
namespace allalor.common.patterns
{
    public static class Singleton<T> where T : new()
    {
        public static readonly T Instance = new T();
    }
}
