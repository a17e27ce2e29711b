/*
 * Two dictionaries mirror each other so that an object and its string id can be found from either
 * side. Every change updates both maps, which keeps the pairing strictly one-to-one.
 */
using System.Collections.Generic;

namespace Shared.Client.Types
{
    /// <summary>
    /// Keeps objects and their string ids in both directions, one id per object.
    /// </summary>
    public class BiDirectionalDictionary<T>
    {
        private readonly Dictionary<string, T> _objectsById = new Dictionary<string, T>();
        private readonly Dictionary<T, string> _idsByObject = new Dictionary<T, string>();

        public bool GetObjectFromId(string id, out T obj)
        {
            // A null id is turned away here because Dictionary throws on a null key.
            if (id == null)
            {
                obj = default;
                return false;
            }

            return _objectsById.TryGetValue(id, out obj);
        }

        public bool GetIdFromObject(T obj, out string id)
        {
            if (obj == null)
            {
                id = null;
                return false;
            }

            return _idsByObject.TryGetValue(obj, out id);
        }

        /// <summary>
        /// An object or id that was already present loses its old partner.
        /// </summary>
        public void AddObject(T obj, string id)
        {
            // The object's old pair is dropped first, then whoever held the id is evicted. For
            // example, with (A,"x") and (B,"y") present, AddObject(B,"x") removes both pairs and
            // leaves only B with "x".
            DeleteObject(obj);
            if (_objectsById.TryGetValue(id, out var previous))
            {
                _idsByObject.Remove(previous);
            }

            _objectsById[id] = obj;
            _idsByObject[obj] = id;
        }

        public void DeleteObject(T obj)
        {
            if (_idsByObject.TryGetValue(obj, out var id))
            {
                _idsByObject.Remove(obj);
                _objectsById.Remove(id);
            }
        }

        public bool ObjectExists(T obj)
        {
            // The null check comes first for the same reason: ContainsKey throws on a null key.
            return obj != null && _idsByObject.ContainsKey(obj);
        }

        public void Clear()
        {
            _objectsById.Clear();
            _idsByObject.Clear();
        }
    }
}
