// Stand-in for the maker's unit types: lengths and angles carry their unit, and ToBase gives them
// in the base unit of their quantity (metres, radians).
using System;
using System.Runtime.Serialization;
using Rendario.Types;

namespace Rendario.Types
{
    public enum AngleUnit
    {
        Radians,
        Degrees
    }

    public class Angle
    {
        public Angle(double value, AngleUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; private set; }

        public AngleUnit Unit { get; private set; }
    }
}

namespace Rendario.Applications.Perseus.Base.Types
{
    public enum LengthUnit
    {
        Meters,
        Millimeters,
        Micrometers,
        Nanometers
    }

    [DataContract]
    public struct Length
    {
        public Length(double value, LengthUnit unit) : this()
        {
            Value = value;
            Unit = unit;
        }

        [DataMember]
        public double Value { get; private set; }

        [DataMember]
        public LengthUnit Unit { get; private set; }

        public override string ToString()
        {
            return Value + " " + Unit;
        }
    }

    [DataContract]
    public struct Angle
    {
        public Angle(double value, AngleUnit unit) : this()
        {
            Value = value;
            Unit = unit;
        }

        [DataMember]
        public double Value { get; private set; }

        [DataMember]
        public AngleUnit Unit { get; private set; }

        public override string ToString()
        {
            return Value + " " + Unit;
        }
    }

    [DataContract]
    public struct Position
    {
        public Position(Length x, Length y, Length z, Angle rotation, Angle? tiltX, Angle? tiltY) : this()
        {
            X = x;
            Y = y;
            Z = z;
            Rotation = rotation;
            TiltX = tiltX;
            TiltY = tiltY;
        }

        [DataMember]
        public Length X { get; private set; }

        [DataMember]
        public Length Y { get; private set; }

        [DataMember]
        public Length Z { get; private set; }

        [DataMember]
        public Angle Rotation { get; private set; }

        [DataMember]
        public Angle? TiltX { get; private set; }

        [DataMember]
        public Angle? TiltY { get; private set; }

        public override string ToString()
        {
            return string.Format("X {0}, Y {1}, Z {2}, rotation {3}", X, Y, Z, Rotation);
        }
    }

    public struct SizeLength
    {
        public SizeLength(Length width, Length height) : this()
        {
            Width = width;
            Height = height;
        }

        public Length Width { get; private set; }

        public Length Height { get; private set; }
    }

    public struct FovRectangle
    {
    }
}

namespace Rendario.Applications.Perseus.Base.Types.Conversions
{
    public static class UnitConversions
    {
        private static readonly double[] metersPerUnit = { 1, 1e-3, 1e-6, 1e-9 };

        public static Length ToBase(this Length length)
        {
            return new Length(length.Value * metersPerUnit[(int)length.Unit], LengthUnit.Meters);
        }

        public static Base.Types.Angle ToBase(this Base.Types.Angle angle)
        {
            return new Base.Types.Angle(angle.Unit == AngleUnit.Degrees ? angle.Value * Math.PI / 180 : angle.Value, AngleUnit.Radians);
        }

        public static Base.Types.Angle ToBase(this Rendario.Types.Angle angle)
        {
            return new Base.Types.Angle(angle.Value, angle.Unit).ToBase();
        }
    }
}
