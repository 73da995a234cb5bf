using System;

namespace PhotometryExport
{
    /// <summary>
    /// Reads one equipment set from the lines of a photometry file. Each set takes six consecutive
    /// entries starting at array position 26, so index 0 reads 26–31 and index 2 reads 38–43.
    /// </summary>
    public class PhotometryStdEquipment
    {
        private readonly string[] _fileData;
        private readonly long _index;

        public PhotometryStdEquipment(long index, string[] fileData)
        {
            _index = index;
            _fileData = fileData;
        }

        /// <summary>
        /// Leaves _fileData null, so every property getter then throws a NullReferenceException.
        /// </summary>
        public PhotometryStdEquipment()
        {
        }

        public int NrLamps
        {
            get
            {
                // Convert.ToInt32 throws FormatException for non-numeric text and
                // OverflowException outside the Int32 range.
                return Convert.ToInt32(_fileData[_index*6 + 26]);
            }
        }

        public string LampType
        {
            get
            {
                return _fileData[_index*6 + 27];
            }
        }

        public long TotalFlux
        {
            get
            {
                long result;
                PhotometricConverter.ParseToInt64(_fileData[_index*6 + 28], out result);

                return result;
            }
        }

        public string LampColor
        {
            get
            {
                return _fileData[_index*6 + 29];
            }
        }

        public string ColorIndex
        {
            get
            {
                return _fileData[_index*6 + 30];
            }
        }

        public double TotalLoad
        {
            get
            {
                var result = 0.0;
                PhotometricConverter.ParseToDouble(_fileData[_index*6 + 31], out result);

                return result;
            }
        }
    }
}
