/*
 * Plain data classes that hold one catalog article as DBA.GetLuminaireUsingFileCache fills it. An
 * article has its texts, mounting and M4D file, and a list of data items. Each data item has a
 * case geometry and light-emitting objects, and each of those has a surface and lamp data. List
 * properties are created empty and are get-only, so callers add to them rather than replace them.
 */
#region

using System.Collections.Generic;

#endregion

namespace Structure
{
    /// <summary>
    ///     An article (luminaire) of the catalog.
    /// </summary>
    public class Article
    {
        public int ID { get; set; }
        public string InternalIdentifier { get; set; }
        public string Manufacturer { get; set; }
        public LanguageDependentInformation Name { get; set; }
        public LanguageDependentInformation Number { get; set; }
        public LanguageDependentInformation Description { get; set; }
        public MountingNode MountingNode { get; set; }
        public File M4D { get; set; }
        public List<DataItem> DataItems { get; } = new List<DataItem>();

        /// <summary>
        /// A missing text object, a language without an entry and a stored null content all give
        /// the empty string, never null, because GetContent returns null in the last two cases and
        /// ?? turns it into string.Empty.
        /// </summary>
        public string GetName(int langId) => Name?.GetContent(langId) ?? string.Empty;
        public string GetNumber(int langId) => Number?.GetContent(langId) ?? string.Empty;
        public string GetDescription(int langId) => Description?.GetContent(langId) ?? string.Empty;
    }

    public class MountingNode
    {
        /// <summary>DIALux mounting type; 4 and 64 are wall mountings.</summary>
        public int DialuxMountingType { get; set; }
    }

    /// <summary>
    ///     A part of an article: its case and its light-emitting objects.
    /// </summary>
    public class DataItem
    {
        public CaseGeometry Geo { get; set; }
        public List<LEO> LEOList { get; } = new List<LEO>();
    }

    public class CaseGeometry
    {
        /// <summary>Case shape: 2, 8, 16 round; 32, 128 round lying; others rectangular.</summary>
        public int Shape3D { get; set; }
        public double SizeX { get; set; }
        public double SizeY { get; set; }
        public double SizeZ { get; set; }
        public File M3D { get; set; }
    }

    /// <summary>
    ///     A light-emitting object: its surface and its lamp data.
    /// </summary>
    public class LEO
    {
        public LightEmittingSurface LightEmittingSurface { get; set; }
        public LampData LampData { get; set; }
        /// <summary>
        /// DBA puts rows marked optional here and the non-optional row in LampData. With two
        /// non-optional rows the later one in ID order wins; with none, LampData stays null.
        /// </summary>
        public List<LampData> LampDataOptionals { get; } = new List<LampData>();
    }

    public class LightEmittingSurface
    {
        public int ID { get; set; }
        public File LDC { get; set; }
        public bool OverrideModelGeometry { get; set; }
        public bool LampCanOverridePhotometry { get; set; }
        /// <summary>
        /// DBA fills this from the Shape2D column and GeoData.Shape2D from GeoShape2D, so the two
        /// can differ.
        /// </summary>
        public int Shape2D { get; set; }
        public SurfaceGeometry GeoData { get; set; }
        public double SizeX { get; set; }
        public double SizeY { get; set; }
        public double SizeZ { get; set; }
        public CHeights CHeights { get; set; }
    }

    public class SurfaceGeometry
    {
        /// <summary>2 is a round surface.</summary>
        public int Shape2D { get; set; }
    }

    public class CHeights
    {
        public double HeightC0 { get; set; }
        public double HeightC90 { get; set; }
        public double HeightC180 { get; set; }
        public double HeightC270 { get; set; }
    }
}
