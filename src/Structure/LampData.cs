#region

using System.Collections.Generic;

#endregion

namespace Structure
{
    /// <summary>
    ///     The lamp data of a light-emitting object: an equipment with a lamp or with a module.
    /// </summary>
    public class LampData
    {
        public Equipment Equip { get; set; }
        public LampGeometry Lamp { get; set; }
        public Module Module { get; set; }
    }

    /// <summary>
    ///     The common type of the parts of lamp data: equipment, lamp and photometric geometry.
    /// </summary>
    public abstract class Geometry
    {
        public int ID { get; set; }
        public List<File> Files { get; } = new List<File>();
    }

    public class Equipment : Geometry
    {
        public int NoLamps { get; set; }
        public double TotalLoad { get; set; }
        public File PhotometryFile { get; set; }
        public bool LampCanOverridePhotometry { get; set; }
    }

    public class LampGeometry : Geometry
    {
        public LanguageDependentInformation Name { get; set; }
        public LanguageDependentInformation Color { get; set; }
        public LampTechnicalData LampData { get; set; } = new LampTechnicalData();
        public File PhotometryFile { get; set; }

        public string GetName(int langId) => Name?.GetContent(langId) ?? string.Empty;
        public string GetLampColor(int langId) => Color?.GetContent(langId) ?? string.Empty;
    }

    /// <summary>
    ///     Technical values of a lamp.
    /// </summary>
    public class LampTechnicalData
    {
        public double Flux { get; set; }
        public double CorrectionFactor { get; set; } = 1;
        public int ColorIndex { get; set; }
        public double Power { get; set; }
    }

    public class PhotometricGeometry : Geometry
    {
        public File LDC { get; set; }
    }

    public class Module
    {
        public List<Channel> Channels { get; } = new List<Channel>();
        public List<Geometry> Geometries { get; } = new List<Geometry>();
    }

    /// <summary>
    ///     A channel of a module: an equipment and a lamp.
    /// </summary>
    public class Channel
    {
        public List<Geometry> Geometries { get; } = new List<Geometry>();
    }
}
