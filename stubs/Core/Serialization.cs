// Stand-in for the maker's Core library (Core.Serialization): JSON object converter on Newtonsoft.Json.
using Newtonsoft.Json;

namespace Core.Serialization;

public interface IJsonObjectConverter<T>
{
    string Serialize(T value);
    T Deserialize(string json);
}

public class JsonObjectConverter<T> : IJsonObjectConverter<T>
{
    public string Serialize(T value) => JsonConvert.SerializeObject(value);

    public T Deserialize(string json) => JsonConvert.DeserializeObject<T>(json)!;
}
