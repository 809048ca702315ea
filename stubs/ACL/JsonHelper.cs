// Small working replacement for the ACL utility library's JsonHelper, which no registry serves.
using System.IO;
using Newtonsoft.Json;

namespace ACL.Sys;

public static class JsonHelper
{
    /// <summary>
    /// Reads the file's JSON into a new T.
    /// </summary>
    public static T Load<T>(string file) => JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
}
