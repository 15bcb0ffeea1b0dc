// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Common;
namespace Vintagestory.API.Datastructures
{
    public interface IAttribute
    {
        object GetValue();
    }

    /// <summary>A plain value seen as an attribute, when a tree is enumerated.</summary>
    public class ValueAttribute : IAttribute
    {
        private readonly object value;

        public ValueAttribute(object value) { this.value = value; }

        public object GetValue() => value;
    }

    /// <summary>Keyed values of any type, with typed getters that fall back to a default.</summary>
    public class TreeAttribute : ITreeAttribute
    {
        protected readonly Dictionary<string, object> values = new();

        public object GetValue() => this;

        public IAttribute this[string key]
        {
            // Values are stored as plain objects and wrapped anew on each read, unlike the game's
            // tree, which stores attribute objects and returns the same one each time.
            get => values.TryGetValue(key, out object v) ? v as IAttribute ?? new ValueAttribute(v) : null;
            set => values[key] = value is ValueAttribute plain ? plain.GetValue() : value;
        }

        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() =>
            values.Keys.ToList().Select(key => new KeyValuePair<string, IAttribute>(key, this[key])).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Stacks are kept as copies, so the tree does not change with the stack it was given.</summary>
        public Common.ItemStack GetItemstack(string key, Common.ItemStack defaultValue = null) => Get<Common.ItemStack>(key, null)?.Unresolved() ?? defaultValue;
        /// <summary>
        /// The stack is stored as a clone here, whereas the game's tree stores the very stack it is
        /// given.
        /// </summary>
        public void SetItemstack(string key, Common.ItemStack itemstack) => values[key] = itemstack?.Clone();
        public void SetAttribute(string key, IAttribute value) => this[key] = value;
        public void Clear() => values.Clear();
        /// <summary>A number of any kind, read as an int.</summary>
        public int GetAsInt(string key, int defaultValue = 0) => values.TryGetValue(key, out object v) && v is IConvertible ? Convert.ToInt32(v) : defaultValue;

        /// <summary>A position is kept as three ints, keyX, keyY and keyZ; a missing one reads as null.</summary>
        public void SetBlockPos(string key, MathTools.BlockPos pos)
        {
            values[key + "X"] = pos.X;
            values[key + "Y"] = pos.Y;
            values[key + "Z"] = pos.Z;
        }
        public MathTools.BlockPos GetBlockPos(string key) =>
            HasAttribute(key + "X") ? new MathTools.BlockPos(GetInt(key + "X"), GetInt(key + "Y"), GetInt(key + "Z")) : null;

        private T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;

        public bool HasAttribute(string key) => values.ContainsKey(key);
        public void RemoveAttribute(string key) => values.Remove(key);
        public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public void SetInt(string key, int value) => values[key] = value;
        public float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public void SetFloat(string key, float value) => values[key] = value;
        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public void SetBool(string key, bool value) => values[key] = value;
        public double GetDouble(string key, double defaultValue = 0) => Get(key, defaultValue);
        public void SetDouble(string key, double value) => values[key] = value;
        public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);
        public void SetString(string key, string value) => values[key] = value;
        public ITreeAttribute GetTreeAttribute(string key) => Get<ITreeAttribute>(key, null);
        public ITreeAttribute GetOrAddTreeAttribute(string key) => GetTreeAttribute(key) ?? (ITreeAttribute)(values[key] = new TreeAttribute());
        public IEnumerable<string> Keys => values.Keys;

        /// <summary>True when both trees hold the same keys with equal values, sub-trees compared the same way.</summary>
        public static bool Same(ITreeAttribute a, ITreeAttribute b)
        {
            if (a is not TreeAttribute x || b is not TreeAttribute y) return a == b;
            return x.values.Count == y.values.Count && x.values.All(pair => y.values.TryGetValue(pair.Key, out object other)
                && (pair.Value is ITreeAttribute tree ? Same(tree, other as ITreeAttribute) : Equals(pair.Value, other)));
        }

        public ITreeAttribute Clone()
        {
            var copy = new TreeAttribute();
            // Values other than sub-trees are shared with the copy, stored item stacks among them,
            // whereas the game's tree clones each attribute.
            foreach (var pair in values) copy.values[pair.Key] = pair.Value is ITreeAttribute tree ? tree.Clone() : pair.Value;
            return copy;
        }
    }
}

namespace Vintagestory.API.Datastructures
{
    /// <summary>A tree whose changes are sent to the other side; listeners hear of a key when its path is marked dirty.</summary>
    public class TreeArrayAttribute : IAttribute
    {
        public TreeAttribute[] value;
        public TreeArrayAttribute(TreeAttribute[] value) { this.value = value; }
        public object GetValue() => value;
    }

    public class SyncedTreeAttribute : TreeAttribute
    {
        private readonly List<(string Key, Action Listener)> listeners = new();

        public void RegisterModifiedListener(string path, Action listener) => listeners.Add((path, listener));

        public void MarkPathDirty(string path)
        {
            foreach (var (key, listener) in listeners.ToArray()) if (key == path) listener();
        }

        /// <summary>Takes the other side's values; each key whose value changed is marked dirty.</summary>
        public void CopyChangedFrom(SyncedTreeAttribute source)
        {
            foreach (var (key, value) in source.values.ToArray())
            {
                if (values.TryGetValue(key, out object mine) && Equals(mine, value)) continue;
                values[key] = value is ITreeAttribute tree ? tree.Clone() : value;
                MarkPathDirty(key);
            }
        }
    }
}

namespace Vintagestory.API.Common
{
    using Vintagestory.API.Datastructures;

    public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        Common.ItemStack GetItemstack(string key, Common.ItemStack defaultValue = null);
        void SetItemstack(string key, Common.ItemStack itemstack);
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        int GetInt(string key, int defaultValue = 0);
        void SetInt(string key, int value);
        float GetFloat(string key, float defaultValue = 0);
        void SetFloat(string key, float value);
        bool GetBool(string key, bool defaultValue = false);
        void SetBool(string key, bool value);
        double GetDouble(string key, double defaultValue = 0);
        void SetDouble(string key, double value);
        string GetString(string key, string defaultValue = null);
        void SetString(string key, string value);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
        IEnumerable<string> Keys { get; }
        ITreeAttribute Clone();
        void SetBlockPos(string key, MathTools.BlockPos pos);
        MathTools.BlockPos GetBlockPos(string key);
    }
}
