using System.Collections.Generic;

namespace Shared.Client.Types
{
    /// <summary>
    /// Maps objects to ids and back.
    /// </summary>
    public class BiDirectionalDictionary<T>
    {
        private readonly Dictionary<string, T> _objects = new Dictionary<string, T>();
        private readonly Dictionary<T, string> _ids = new Dictionary<T, string>();
        private readonly object _lock = new object();

        public void AddObject(T obj, string id)
        {
            lock (_lock)
            {
                if (_ids.TryGetValue(obj, out var oldId))
                {
                    _objects.Remove(oldId);
                }

                if (_objects.TryGetValue(id, out var oldObject))
                {
                    _ids.Remove(oldObject);
                }

                _objects[id] = obj;
                _ids[obj] = id;
            }
        }

        public T GetObject(string id)
        {
            lock (_lock)
            {
                return _objects.TryGetValue(id, out var obj) ? obj : default;
            }
        }
    }
}
