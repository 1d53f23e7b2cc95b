// Stand-in for the Bridge between the game's scripts and the module: a script type over a System.Type.
namespace Bridge
{
    public class Type
    {
        private readonly System.Type type;

        public Type(System.Type type)
        {
            this.type = type;
        }

        public object CreateInstance()
        {
            return System.Activator.CreateInstance(type);
        }
    }

    public static class TypeOf<T>
    {
        public static readonly Type Type = new Type(typeof(T));
    }
}
