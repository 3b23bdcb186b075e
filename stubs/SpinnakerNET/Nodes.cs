// Stand-in for the camera SDK, written from this library's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SpinnakerNET.GenApi
{
    public delegate void NodeUpdatedHandler(INode node);

    public interface INode
    {
        string Name { get; }
        string DisplayName { get; }
        bool IsAvailable { get; }
        bool IsReadable { get; }
        bool IsWritable { get; }
        string ToString();
        event NodeUpdatedHandler Updated;
    }

    public interface IInteger : INode
    {
        long Value { get; set; }
    }

    public interface IBool : INode
    {
        bool Value { get; set; }
    }

    public interface IString : INode
    {
        string Value { get; set; }
    }

    public interface IEnum : INode
    {
        EnumValue Value { get; set; }
        EnumEntry[] Entries { get; }
    }

    public interface ICommand : INode
    {
        void Execute();
    }

    public interface INodeMap
    {
        T GetNode<T>(string name) where T : class;
        IList<INode> GetNodes();
        void InvalidateNodes();
    }

    /// <summary>Common part of every node: name, access flags and the Updated event.</summary>
    public abstract class Node : INode
    {
        protected Node(string name)
        {
            Name = name;
            DisplayName = name;
        }

        public string Name { get; }
        public string DisplayName { get; set; }
        public bool IsAvailable { get; set; } = true;
        public bool IsReadable { get; set; } = true;
        public bool IsWritable { get; set; } = true;

        public event NodeUpdatedHandler Updated;

        protected void RaiseUpdated()
        {
            Updated?.Invoke(this);
        }
    }

    /// <summary>A node holding one value that a caller gives it; setting it raises Updated.</summary>
    public abstract class ValueNode<T> : Node
    {
        private T _value;

        protected ValueNode(string name, T value)
            : base(name)
        {
            _value = value;
        }

        public T Value
        {
            get { return _value; }
            // In this stub the value is stored and Updated is raised even when IsWritable or
            // IsAvailable is false, and integers get no range or increment check; the SDK throws
            // an exception for such writes.
            set
            {
                _value = value;
                RaiseUpdated();
            }
        }

        public override string ToString()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }

    public class Integer : ValueNode<long>, IInteger
    {
        public Integer(string name, long value)
            : base(name, value)
        {
        }
    }

    public class BoolNode : ValueNode<bool>, IBool
    {
        public BoolNode(string name, bool value)
            : base(name, value)
        {
        }
    }

    public class StringNode : ValueNode<string>, IString
    {
        public StringNode(string name, string value)
            : base(name, value)
        {
        }

        public static explicit operator string(StringNode node)
        {
            return node?.Value;
        }
    }

    public class StringReg : StringNode
    {
        public StringReg(string name, string value)
            : base(name, value)
        {
        }
    }

    public class EnumEntry
    {
        public EnumEntry(string symbolic, long value, string displayName = null)
        {
            Symbolic = symbolic;
            Value = value;
            DisplayName = displayName ?? symbolic;
        }

        public string Symbolic { get; }
        public long Value { get; }
        public string DisplayName { get; }
    }

    /// <summary>
    /// Value of an enumeration node. A value made from a bare number carries no symbolic name;
    /// the enumeration it is given to resolves the name from its entries.
    /// </summary>
    public class EnumValue
    {
        public EnumValue(long value, string symbolic)
        {
            Value = value;
            String = symbolic;
        }

        public string String { get; }
        public long Value { get; }

        public static implicit operator EnumValue(long value)
        {
            return new EnumValue(value, null);
        }

        public override string ToString()
        {
            return String ?? Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class Enumeration : Node, IEnum
    {
        private EnumValue _value;

        public Enumeration(string name, params EnumEntry[] entries)
            : base(name)
        {
            Entries = entries ?? new EnumEntry[0];
            if (Entries.Length > 0)
            {
                _value = new EnumValue(Entries[0].Value, Entries[0].Symbolic);
            }
        }

        public EnumEntry[] Entries { get; }

        public EnumValue Value
        {
            get { return _value; }
            set
            {
                if (value == null)
                {
                    throw new SpinnakerException("Enumeration " + Name + ": no value given", Error.SPINNAKER_ERR_INVALID_PARAMETER);
                }

                EnumEntry entry = Entries.FirstOrDefault(e => e.Value == value.Value);
                if (entry == null)
                {
                    throw new SpinnakerException("Enumeration " + Name + " has no entry with value " + value.Value, Error.SPINNAKER_ERR_INVALID_PARAMETER);
                }

                _value = new EnumValue(entry.Value, entry.Symbolic);
                RaiseUpdated();
            }
        }

        public override string ToString()
        {
            return _value?.String ?? string.Empty;
        }
    }

    public class Command : Node, ICommand
    {
        private readonly Action _action;

        public Command(string name, Action action)
            : base(name)
        {
            _action = action;
        }

        /// <summary>
        /// In this stub the action runs even when IsWritable is false; the SDK throws instead.
        /// </summary>
        public void Execute()
        {
            _action?.Invoke();
            RaiseUpdated();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class NodeMap : INodeMap
    {
        private readonly List<INode> _nodes = new List<INode>();

        public NodeMap(params INode[] nodes)
        {
            if (nodes != null)
            {
                _nodes.AddRange(nodes.Where(n => n != null));
            }
        }

        public void Add(INode node)
        {
            _nodes.Add(node);
        }

        public T GetNode<T>(string name) where T : class
        {
            return _nodes.FirstOrDefault(n => n.Name == name) as T;
        }

        public IList<INode> GetNodes()
        {
            return _nodes.ToList();
        }

        public void InvalidateNodes()
        {
            // Values live in the nodes themselves; nothing is cached, so there is nothing to drop.
        }
    }
}
