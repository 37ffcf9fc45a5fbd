/*
 * JSON module; the non-generic Deserialize takes the target type at run time.
 */
using System;

namespace AppCore.Interfaces
{
    public interface IJsonSerializer : IAppModule
    {
        string Serialize(object value);

        T Deserialize<T>(string json);

        object Deserialize(string json, Type type);
    }
}
