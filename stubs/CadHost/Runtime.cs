// Stand-in for the CAD host: its exception, the command attribute and text conversions.
using System;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        InvalidInput = 1,
        FileNotFound = 2,
        FileAccessErr = 3,
        InvalidFilePerms = 4,
        InvalidFileFormat = 5,
        KeyNotFound = 6
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }

        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>Marks a method that the host runs when its name is typed at the command line.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }

        public string GlobalName { get; }
    }

    /// <summary>
    /// Decimal text to and from distances and angles; the precision is the drawing's LUPREC for
    /// distances and AUPREC for angles, and angles are typed and shown in degrees.
    /// </summary>
    public static class Converter
    {
        public static double StringToDistance(string text) { return Parse(text); }

        public static double StringToAngle(string text) { return Parse(text) * Math.PI / 180.0; }

        public static string DistanceToString(double value)
        {
            return DistanceToString(value, DistanceUnitFormat.Decimal, -1);
        }

        public static string DistanceToString(double value, DistanceUnitFormat format, int precision)
        {
            if (precision < 0)
                precision = (short)Application.GetSystemVariable("LUPREC");
            return value.ToString("F" + precision, CultureInfo.InvariantCulture);
        }

        public static string AngleToString(double value)
        {
            return (value * 180.0 / Math.PI).ToString(
                "F" + (short)Application.GetSystemVariable("AUPREC"), CultureInfo.InvariantCulture);
        }

        private static double Parse(string text)
        {
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new Exception(ErrorStatus.InvalidInput);
            return value;
        }
    }
}
