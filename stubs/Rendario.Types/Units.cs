// Stand-in for the maker's Rendario.Types assembly: the unit definitions its quantities are
// measured in.
using System;
using System.Linq;
using System.Reflection;

namespace Rendario.Types
{
    public abstract class UnitDefinition
    {
        protected UnitDefinition(string name, string symbol, double factor)
        {
            Name = name;
            Symbol = symbol;
            Factor = factor;
        }

        public string Name { get; }

        public string Symbol { get; }

        /// <summary>How many of the family's base unit one of this unit is.</summary>
        public double Factor { get; }

        /// <summary>The unit of type T whose symbol or name is the text; null when none is.</summary>
        public static T Find<T>(string text) where T : UnitDefinition
        {
            var trimmed = (text ?? string.Empty).Trim();
            return typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(T))
                .Select(f => (T)f.GetValue(null))
                .FirstOrDefault(u => u.Symbol == trimmed || string.Equals(u.Name, trimmed, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString() => Symbol;
    }

    public sealed class LinearUnit : UnitDefinition
    {
        public static readonly LinearUnit Meters = new LinearUnit("Meters", "m", 1.0);
        public static readonly LinearUnit Millimeters = new LinearUnit("Millimeters", "mm", 1e-3);
        public static readonly LinearUnit Micrometers = new LinearUnit("Micrometers", "µm", 1e-6);
        public static readonly LinearUnit Nanometers = new LinearUnit("Nanometers", "nm", 1e-9);

        private LinearUnit(string name, string symbol, double factor) : base(name, symbol, factor)
        {
        }
    }

    public sealed class AngleUnit : UnitDefinition
    {
        public static readonly AngleUnit Radians = new AngleUnit("Radians", "rad", 1.0);
        public static readonly AngleUnit Degrees = new AngleUnit("Degrees", "°", Math.PI / 180.0);

        private AngleUnit(string name, string symbol, double factor) : base(name, symbol, factor)
        {
        }
    }
}
