/*
 * Creates instances of a type through a parameterless constructor, which is located once by
 * reflection when the factory is built, so each Create call only invokes it.
 */
using System;
using System.Linq;
using System.Reflection;

namespace EventsApp
{
    public class TypeFactory
    {
        private TypeFactory()
        {

        }

        private static readonly Type[] s_emptyArgs = new Type[0];
        private static readonly object[] s_emptyParams = new object[0];

        public static TypeFactory FromType(Type type)
        {
            TypeFactory result = new TypeFactory();
            result.Type = type;
            TypeInfo ti = type.GetTypeInfo();
            // DeclaredConstructors includes non-public constructors, so the first declared one
            // without parameters is used, public or not; if there is none, this throws.
            var dc = ti.DeclaredConstructors.FirstOrDefault(c => c.GetParameters().Count() == 0);
            if (dc == null)
            {
                throw new Exception("TypeFactory necessita di un type con costruttore generico");
            }

            result.Constructor = dc;
            return result;
        }

        public Type Type { get; private set; }

        public ConstructorInfo Constructor { get; private set; }

        public object Create()
        {
            return Constructor.Invoke(s_emptyParams);
        }
    }
}
