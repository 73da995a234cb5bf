// Stand-in for DIAL's ULD library (Dial.Dialux.UnifiedLuminaireData), which can't be had here, with only the
// members that PhotometryExport calls. A product (luminaire) holds data items, each with light-emitting objects
// that carry a photometry. LoadFromSafearray reads one photometry, IES LM-63 or EULUMDAT, as a product of one data
// item with one light-emitting object; a light-emitting object saves its photometry as EULUMDAT (IES is converted,
// see IesPhotometry.cs). SaveAsSafearray of a product writes this stand-in's own ULD: an XML text with the
// product's identity and the EULUMDAT photometry of each light-emitting object, not DIAL's ULD format.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Dial.Dialux.LuminaireData.LuminaireDataTools;

namespace Dial.Dialux.UnifiedLuminaireData
{
    public enum PhotometricsType
    {
        LIPH_LDT = 1
    }

    public interface Product
    {
        string Identifier { get; set; }
        string Name { get; set; }
        string Number { get; set; }
        List<DataItemClass> DataItem { get; }
        void LoadFromSafearray(ref object data);
        object SaveAsSafearray();
    }

    public class ProductClass : Product
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public List<DataItemClass> DataItem { get; } = new List<DataItemClass>();

        /// <summary>
        ///     Reads a photometry (the bytes of an IES or EULUMDAT file); throws when it is neither.
        /// </summary>
        public void LoadFromSafearray(ref object data)
        {
            var bytes = data as byte[] ?? throw new ArgumentException("A photometry is passed as a byte array.");
            var ldt = IesPhotometry.AsEulumdat(bytes);
            LuminaireFileReader.LoadLuminaireStream(ldt, new Eulumdat2Impl());
            var dataItem = new DataItemClass();
            dataItem.LightEmittingObj.Add(new LightEmittingObjClass(ldt));
            DataItem.Clear();
            DataItem.Add(dataItem);
        }

        public object SaveAsSafearray()
        {
            var uld = new XElement("ULD",
                new XAttribute("Identifier", Identifier ?? string.Empty),
                new XAttribute("Name", Name ?? string.Empty),
                new XAttribute("Number", Number ?? string.Empty),
                DataItem.Select(d => new XElement("DataItem", d.LightEmittingObj.Select(l => new XElement("LightEmittingObject",
                    new XElement("Photometry", new XAttribute("Type", "LDT"),
                        Encoding.ASCII.GetString((byte[])l.SaveAsSafearray((int)PhotometricsType.LIPH_LDT))))))));
            using (var stream = new MemoryStream())
            {
                uld.Save(stream);
                return stream.ToArray();
            }
        }
    }

    public class DataItemClass
    {
        public List<LightEmittingObjClass> LightEmittingObj { get; } = new List<LightEmittingObjClass>();
    }

    public class LightEmittingObjClass
    {
        private readonly byte[] _eulumdat;

        internal LightEmittingObjClass(byte[] eulumdat)
        {
            _eulumdat = eulumdat;
        }

        public object SaveAsSafearray(int type)
        {
            if (type != (int)PhotometricsType.LIPH_LDT) throw new NotSupportedException("Photometry type " + type);
            return _eulumdat.Clone();
        }
    }
}
