// Stand-in for DIAL's 3D model toolbox (M3dToolboxWrapper), which can't be had here; a reader of DIAL's real
// M4D/M3D formats would outgrow its callers. It reads a model given as a small text of its own, one item a line:
//   case <sizeX> <sizeY> <sizeZ> [<rotX> <rotY> <rotZ>]   a data item (the luminaire case)
//   leo <sizeX> <sizeY> <sizeZ> [<rotX> <rotY> <rotZ>]    a light-emitting object of the case above it
// Sizes in metres, rotations in degrees (0 when left out); '#' starts a comment. Any other text throws.
// An M3D model has exactly one case.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace M3dToolboxWrapper
{
    public struct Vector3D
    {
        public double X, Y, Z;
    }

    /// <summary>
    ///     A case or a light-emitting object of a model.
    /// </summary>
    public class ModelPart
    {
        public Vector3D Size { get; set; }
        public Vector3D Rotation { get; set; }
        public List<ModelPart> Leos { get; } = new List<ModelPart>();

        internal static List<ModelPart> ReadCases(byte[] content)
        {
            var cases = new List<ModelPart>();
            foreach (var line in Encoding.ASCII.GetString(content).Split('\n').Select(l => l.Split('#')[0].Trim()).Where(l => l.Length > 0))
            {
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length != 4 && words.Length != 7 || words[0] != "case" && words[0] != "leo" || words[0] == "leo" && cases.Count == 0)
                    throw new InvalidDataException("Not a model line: " + line);
                var v = words.Skip(1).Select(w => double.Parse(w, NumberStyles.Float, CultureInfo.InvariantCulture)).Concat(new double[3]).ToArray();
                var part = new ModelPart
                {
                    Size = new Vector3D { X = v[0], Y = v[1], Z = v[2] }, Rotation = new Vector3D { X = v[3], Y = v[4], Z = v[5] }
                };
                if (words[0] == "case") cases.Add(part);
                else cases[cases.Count - 1].Leos.Add(part);
            }
            return cases;
        }
    }

    /// <summary>
    ///     An M4D model: the model of a whole article, a case per data item.
    /// </summary>
    public class M4dDescr
    {
        public List<ModelPart> DataItems { get; private set; }

        public void LoadFile(byte[] content)
        {
            DataItems = ModelPart.ReadCases(content);
        }
    }

    /// <summary>
    ///     An M3D model: the model of one data item.
    /// </summary>
    public class M3dDescr
    {
        public Vector3D Size { get; private set; }
        public List<ModelPart> Leos { get; private set; }

        public void LoadM3d(byte[] content)
        {
            var cases = ModelPart.ReadCases(content);
            if (cases.Count != 1) throw new InvalidDataException("An M3D model has one case.");
            Size = cases[0].Size;
            Leos = cases[0].Leos;
        }
    }
}
