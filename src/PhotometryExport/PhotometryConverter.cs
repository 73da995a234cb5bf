using System;
using System.Globalization;
using System.IO;
using System.Text;
using Structure;
using File = System.IO.File;

namespace PhotometryExport
{
    /// <summary>
    /// Wraps an Eulumdat file as an array of text lines and exposes fields by fixed line index.
    /// Every getter parses the text again and every setter writes it back, so nothing is cached.
    /// Before any load the array is empty and every field accessor throws IndexOutOfRangeException.
    /// </summary>
    internal class PhotometricConverter
    {
        //v1.1.01
        public double MultiplierFactor { get; set; }

        /// <summary>
        /// Фотометрические данные в виде массива байтов
        /// </summary>
        private byte[] _binaryFileData = new byte[0];
        /// <summary>
        /// Фотометрические данные в виде массива строк
        /// </summary>
        private string[] _textFileContent = new string[0];

        /// <summary>
        /// Initializes a new instance of the <see cref="PhotometricConverter"/> class.
        /// </summary>
        public PhotometricConverter()
        {
            FileName = string.Empty;
        }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName { get; set; }

        /// <summary>
        /// Gets and sets binary data for converter.
        /// </summary>
        /// <value>The file data.</value>
        public byte[] FileData
        {
            // Returns the internal array, not a copy. After ConvertFile it holds the converted
            // output rather than the loaded data.
            get
            {
                return _binaryFileData;
            }
            set
            {
                // The input is cloned so later changes by the caller do not reach the stored data,
                // and a null value throws here. The lines are then rebuilt from it, which discards
                // edits made through the field setters.
                _binaryFileData = (byte[])value.Clone();
                ConvertByte2String();
            }
        }

        /// <summary>
        /// Gets or sets the manufacturer.
        /// </summary>
        /// <value>The manufacturer.</value>
        public string Manufacturer
        {
            get
            {
                return _textFileContent[0];
            }
            set
            {
                _textFileContent[0] = value;
            }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public int Type
        {
            get
            {
                // Convert.ToInt32 throws on non-integer text such as "1.0". Fields read through
                // ParseToDouble fall back to 0 instead.
                return Convert.ToInt32(_textFileContent[1]);
            }
            set
            {
                _textFileContent[1] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the symmetry.
        /// </summary>
        /// <value>The symmetry.</value>
        public int Symmetry
        {
            get
            {
                // Drives NumOfChunks and the C plane layout in ConvertToIES02, which handles only
                // 0 to 4.
                return Convert.ToInt32(_textFileContent[2]);
            }
            set
            {
                _textFileContent[2] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the nr C planes.
        /// </summary>
        /// <value>The nr C planes.</value>
        public int NrCPlanes
        {
            get
            {
                double tempVal = 0;
                // Parsed as double and then rounded, so "24.0" reads as 24. Unparseable text gives
                // 0.
                ParseToDouble(_textFileContent[3], out tempVal);
                return Convert.ToInt32(tempVal);
            }
            set
            {
                _textFileContent[3] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the delta C.
        /// </summary>
        /// <value>The delta C.</value>
        public double DeltaC
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[4], out val);
                return val;
            }
            set
            {
                // Setters write with the current culture. ParseToDouble accepts a comma as the
                // decimal separator, so the value still reads back.
                _textFileContent[4] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the nr G angles.
        /// </summary>
        /// <value>The nr G angles.</value>
        public int NrGAngles
        {
            get
            {
                double tempVal = 0;
                ParseToDouble(_textFileContent[5], out tempVal);
                return Convert.ToInt32(tempVal);
            }
            set
            {
                _textFileContent[5] = value.ToString();
            }
        }

        /// <summary>
        /// Gets and sets the delta G angles.
        /// </summary>
        /// <value>The delta G angles.</value>
        public double DeltaG
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[6], out val);
                return val;
            }
            set
            {
                _textFileContent[6] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the measure protocol.
        /// </summary>
        /// <value>The measure protocol.</value>
        public string MeasureProtocol
        {
            get
            {
                return _textFileContent[7];
            }
            set
            {
                _textFileContent[7] = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the lum.
        /// </summary>
        /// <value>The name of the lum.</value>
        public string LumName
        {
            get
            {
                return _textFileContent[8];
            }
            set
            {
                _textFileContent[8] = value;
            }
        }

        /// <summary>
        /// Gets or sets the lum nr.
        /// </summary>
        /// <value>The lum nr.</value>
        public string LumNr
        {
            get
            {
                return _textFileContent[9];
            }
            set
            {
                _textFileContent[9] = value;
            }
        }

        /// <summary>
        /// Gets or sets the date operator.
        /// </summary>
        /// <value>The date operator.</value>
        public string DateOperator
        {
            get
            {
                // Index 10 is skipped; no property maps that line.
                return _textFileContent[11];
            }
            set
            {
                _textFileContent[11] = value;
            }
        }

        /// <summary>
        /// Gets or sets the lenght.
        /// </summary>
        /// <value>The lenght.</value>
        public double Lenght
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[12], out val);
                return val;
            }
            set
            {
                _textFileContent[12] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the width.
        /// </summary>
        /// <value>The width.</value>
        public double Width
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[13], out val);
                return val;
            }
            set
            {
                _textFileContent[13] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the height.
        /// </summary>
        /// <value>The height.</value>
        public double Height
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[14], out val);
                return val;
            }
            set
            {
                _textFileContent[14] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the lum lenght.
        /// </summary>
        /// <value>The lum lenght.</value>
        public double LumLenght
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[15], out val);
                return val;
            }
            set
            {
                _textFileContent[15] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the width of the lum.
        /// </summary>
        /// <value>The width of the lum.</value>
        public double LumWidth
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[16], out val);
                return val;
            }
            set
            {
                _textFileContent[16] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the lum height C0.
        /// </summary>
        /// <value>The lum height C0.</value>
        public double LumHeightC0
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[17], out val);
                return val;
            }
            set
            {
                _textFileContent[17] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the lum height C90.
        /// </summary>
        /// <value>The lum height C90.</value>
        public double LumHeightC90
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[18], out val);
                return val;
            }
            set
            {
                _textFileContent[18] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the lum height C180.
        /// </summary>
        /// <value>The lum height C180.</value>
        public double LumHeightC180
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[19], out val);
                return val;
            }
            set
            {
                _textFileContent[19] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the lum height C270.
        /// </summary>
        /// <value>The lum height C270.</value>
        public double LumHeightC270
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[20], out val);
                return val;
            }
            set
            {
                _textFileContent[20] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the eta below.
        /// </summary>
        /// <value>The eta below.</value>
        public double EtaBelow
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[21], out val);
                return val;
            }
            set
            {
                _textFileContent[21] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the eta.
        /// </summary>
        /// <value>The eta.</value>
        public double Eta
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[22], out val);
                return val;
            }
            set
            {
                _textFileContent[22] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the OB factor
        /// </summary>
        /// <value>The OB factor.</value>
        public double OBFactor
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[23], out val);
                return val;
            }
            set
            {
                _textFileContent[23] = value.ToString();
            }
        }

        /// <summary>
        /// Gets and sets the measure tilt
        /// </summary>
        /// <value>The measure tilt.</value>
        public double MeasureTilt
        {
            get
            {
                double val;
                ParseToDouble(_textFileContent[24], out val);
                return val;
            }
            set
            {
                _textFileContent[24] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the nr std equipments.
        /// </summary>
        /// <value>The nr std equipments.</value>
        public long NrStdEquipments
        {
            get
            {
                // Throws on non-integer text. This count shifts the position of every field stored
                // after index 25.
                return Convert.ToInt64(_textFileContent[25]);
            }
            set
            {
                _textFileContent[25] = value.ToString();
            }
        }

        /// <summary>
        /// Gets the set of STD equipments.
        /// </summary>
        /// <value>The STD  equipment.</value>
        public PhotometryStdEquipment[] StdEquipment
        {
            get
            {
                // Returns null for zero sets, so callers must check before indexing [0]. Each read
                // builds a new array from the text.
                if (NrStdEquipments == 0)
                {
                    return null;
                }

                // A negative count throws OverflowException here.
                PhotometryStdEquipment[] temp = new PhotometryStdEquipment[NrStdEquipments];

                for (int i = 0; i < NrStdEquipments; i++)
                {
                    // Later offsets assume six lines per set, starting at index 26.
                    temp[i] = new PhotometryStdEquipment(i, _textFileContent);
                }

                return temp;

            }
        }

        /// <summary>
        /// Gets or sets the drr.
        /// </summary>
        /// <value>The drr.</value>
        public double[] Drr
        {
            get
            {
                // Ten values follow the equipment sets; with one set they sit at indices 32 to 41.
                // Unparseable entries stay 0.
                double[] temp = new double[10];
                for (int i = 0; i < 10; i++)
                {
                    double val;
                    if (PhotometricConverter.ParseToDouble(_textFileContent[26 + NrStdEquipments * 6 + i], out val))
                    {
                        temp[i] = val;
                    }

                }
                return temp;
            }
            set
            {
                for (int i = 0; i < 10; i++)
                {
                    // value must hold at least ten entries.
                    _textFileContent[26 + NrStdEquipments * 6 + i] = value[i].ToString();
                }
            }
        }

        /// <summary>
        /// Gets and sets the C planes.
        /// </summary>
        /// <value>The C planes.</value>
        public double[] CPlanes
        {
            get
            {
                // C angles start right after the ten Drr values at 36 + 6 * sets, e.g. index 42
                // for one set.
                double[] temp = new double[NrCPlanes];
                for (int i = 0; i < NrCPlanes; i++)
                {
                    double val;
                    if (PhotometricConverter.ParseToDouble(_textFileContent[36 + NrStdEquipments * 6 + i], out val))
                    {
                        temp[i] = val;
                    }

                }
                return temp;
            }
            set
            {
                // value needs NrCPlanes entries. The count itself is not changed.
                for (int i = 0; i < NrCPlanes; i++)
                {
                    _textFileContent[36 + NrStdEquipments * 6 + i] = value[i].ToString();
                }
            }
        }

        /// <summary>
        /// Gets and sets the G angles.
        /// </summary>
        /// <value>The G angles.</value>
        public double[] GAngles
        {
            get
            {
                double[] temp = new double[NrGAngles];

                for (int i = 0; i < NrGAngles; i++)
                {
                    double val;
                    // G angles follow the C angles directly.
                    if (PhotometricConverter.ParseToDouble(_textFileContent[36 + NrCPlanes + NrStdEquipments * 6 + i], out val))
                    {
                        temp[i] = val;
                    }
                }
                return temp;
            }
            set
            {
                for (int i = 0; i < NrGAngles; i++)
                {
                    _textFileContent[36 + NrCPlanes + NrStdEquipments * 6 + i] = value[i].ToString();
                }
            }
        }

        /// <summary>
        /// Gets and sets the I values.
        /// </summary>
        /// <value>The I values.</value>
        public double[][] IValues
        {
            get
            {
                // One row per stored C plane (NumOfChunks), each NrGAngles long, read in file
                // order after the G angles. Example: one set, 24 C planes and 19 G angles start at
                // 36 + 24 + 19 + 6 = 85.
                double[][] temp = new double[NumOfChunks][];
                long n = 36 + NrCPlanes + NrGAngles + NrStdEquipments * 6;

                for (int i = 0; i < NumOfChunks; i++)
                {
                    temp[i] = new double[NrGAngles];

                    // When the position lands on the last element, such as the empty entry left by
                    // a trailing line break, it steps back one block so the read stays inside the
                    // array. The preceding block is then read again.
                    if (_textFileContent.Length - 1 == n)
                    {
                        n -= NrGAngles;
                    }

                    for (int j = 0; j < NrGAngles; j++)
                    {
                        double val;
                        if (PhotometricConverter.ParseToDouble(_textFileContent[n++], out val))
                        {
                            temp[i][j] = val;
                        }
                    }
                }

                return temp;
            }
            set
            {
                StringBuilder tempLines = new StringBuilder();

                foreach (double[] iVal in value)
                {
                    foreach (double iPar in iVal)
                    {
                        tempLines.Append(iPar + " ");
                    }

                    tempLines.AppendLine();
                }

                long n = 36 + NrCPlanes + NrGAngles + NrStdEquipments * 6;

                for (int i = 0; i < NumOfChunks; i++)
                {
                    // Same step back as in the getter, so writes land on the lines the getter
                    // reads.
                    if (_textFileContent.Length - 1 == n)
                    {
                        n -= NrGAngles;
                    }

                    for (int j = 0; j < NrGAngles; j++)
                    {
                        // Intensities are written with the invariant culture, unlike the other
                        // setters. value needs NumOfChunks rows of NrGAngles entries.
                        _textFileContent[n++] = value[i][j].ToString(CultureInfo.InvariantCulture);
                    }
                }

                tempLines = new StringBuilder();

                foreach (string text in _textFileContent)
                {
                    tempLines.AppendLine(text);
                }
            }
        }

        /// <summary>
        /// Gets the num of chunks.
        /// </summary>
        /// <value>The num of chunks.</value>
        public int NumOfChunks
        {
            get
            {
                int cStart, cEnd;
                cStart = cEnd = 0;

                // Number of C planes stored for the symmetry. With 24 planes: 0 gives 24, 1 gives
                // 1, 2 gives 13, 3 spans 19 to 31 for 13, and 4 gives 7. Any other value gives 1.
                switch (Symmetry)
                {
                    case 0:
                        cStart = 1;
                        cEnd = NrCPlanes;
                        break;
                    case 1:
                        cStart = 1;
                        cEnd = 1;
                        break;
                    case 2:
                        cStart = 1;
                        cEnd = NrCPlanes / 2 + 1;
                        break;
                    case 3:
                        cStart = 3 * NrCPlanes / 4 + 1;
                        cEnd = cStart + NrCPlanes / 2;
                        break;
                    case 4:
                        cStart = 1;
                        cEnd = NrCPlanes / 4 + 1;
                        break;
                }
                return cEnd - cStart + 1;
            }
        }

        /// <summary>
        /// Converts the file.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public byte[] ConvertFile(PhotometryType type)
        {
            // Only IES and LDT are produced; any other type returns null. Both paths overwrite the
            // stored binary data.
            switch (type)
            {
                case PhotometryType.IES: return ConvertToIES02();
                case PhotometryType.LDT: return ConvertToLDT();
            }
            return null;
        }

        /// <summary>
        /// Saves to file.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="fileName">Name of the file.</param>
        public void SaveToFile(PhotometryType type, string fileName)
        {
            Helper.Bytes2File(ConvertFile(type), fileName);
        }

        /// <summary>
        /// Loads from file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public void LoadFromFile(string fileName)
        {

            // A null or empty name leaves the current state untouched.
            if (!string.IsNullOrEmpty(fileName))
            {
                FileName = fileName;
                // The file is read twice. ReadAllLines splits on any line ending and keeps no
                // trailing empty line, unlike ConvertByte2String, and does not decode as ASCII.
                _binaryFileData = ReadPhotometryFileAsByteArray(fileName);
                _textFileContent = ReadPhotometryFileAsStringArray(fileName);
            }
        }

        /// <summary>
        /// Loads from byte array.
        /// </summary>
        /// <param name="fileData">File data.</param>
        public void LoadByteArray(byte[] fileData)
        {
            FileName = string.Empty;
            // A null array throws here.
            _binaryFileData = (byte[])fileData.Clone();
            ConvertByte2String();
        }

        /// <summary>
        /// Loads from byte array.
        /// </summary>
        /// <param name="fileData">File data.</param>
        /// <param name="fileName">Name of the file.</param>
        public void LoadByteArray(byte[] fileData, string fileName)
        {
            FileName = fileName;
            _binaryFileData = (byte[])fileData.Clone();
            ConvertByte2String();
        }
        #region Static Functions

        /// <summary>
        /// Reads the photometry file as byte array.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns></returns>
        private static byte[] ReadPhotometryFileAsByteArray(string fileName)
        {
            if (fileName == string.Empty) throw new ArgumentException();
            if (fileName == null) throw new ArgumentNullException();
            if (!File.Exists(fileName)) throw new FileNotFoundException();

            return File.ReadAllBytes(fileName);


        }

        /// <summary>
        /// Reads the photometry file as string array.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns></returns>
        private static string[] ReadPhotometryFileAsStringArray(string fileName)
        {
            if (fileName == "") throw new ArgumentException();
            if (fileName == null) throw new ArgumentNullException();
            if (!File.Exists(fileName)) throw new FileNotFoundException();

            return File.ReadAllLines(fileName);
        }

        #endregion

        /// <summary>
        /// Converts the byte2 string.
        /// </summary>
        private void ConvertByte2String()
        {
            // ASCII decoding turns every byte above 127 into '?', so non-ASCII text does not
            // survive this path.
            ASCIIEncoding encoding = new ASCIIEncoding();
            StringBuilder temp = new StringBuilder(encoding.GetString(_binaryFileData));
            // CRLF goes to LF first so the lone CR pass does not turn it into two breaks; then all
            // LF become CRLF for the split. Another order would double the line breaks.
            temp.Replace("\r\n", "\n");
            temp.Replace("\r", "\n");
            temp.Replace("\n", "\r\n");

            // StringSplitOptions.None keeps empty entries, so a trailing line break yields a final
            // empty string. IValues checks for that last index.
            _textFileContent = temp.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None);


        }

        /// <summary>
        /// Converts to IE s95.
        /// </summary>
        /// <returns></returns>
        private byte[] ConvertToIES95()
        {
            StringBuilder str = new StringBuilder();
            ASCIIEncoding enc = new ASCIIEncoding();
            int k = 0;


            str.AppendLine("IESNA:LM-63-1995");
            str.AppendLine("[TEST] " + MeasureProtocol);
            str.AppendLine("[TESTLAB] ");
            str.AppendLine("[DATE] " + DateOperator);
            str.AppendLine("[MANUFAC] " + Manufacturer);
            str.AppendLine("[LUMCAT] " + LumNr);
            str.AppendLine("[LUMINAIRE] " + LumName);
            str.AppendLine("[LAMPCAT] " + LumNr);
            str.AppendLine("[LAMP] " + StdEquipment[0].LampType);
            str.AppendLine("TILT=NONE");

            //add lamps total flux
            str.Append(StdEquipment[0].NrLamps + " ");
            str.Append((StdEquipment[0].TotalFlux / StdEquipment[0].NrLamps) + " ");

            // multiplier
            str.Append("1.0 ");

            str.Append(NrGAngles + " ");
            str.Append(NrCPlanes + " ");

            // vertical - 1, horizontal - 2
            str.Append("1 2 ");

            str.AppendFormat("{0} ", (Width / 1000).ToString("#0.###", CultureInfo.InvariantCulture));
            str.AppendFormat("{0} ", (Lenght / 1000).ToString("#0.###", CultureInfo.InvariantCulture));
            str.AppendFormat("{0}\r\n", (Height / 1000).ToString("#0.###", CultureInfo.InvariantCulture));
            str.Append("1.0 1.0 " + StdEquipment[0].TotalLoad.ToString("#0.###", CultureInfo.InvariantCulture));

            foreach (double gval in GAngles)
            {
                if (k++ % 12 == 0) str.Append("\r\n");
                str.Append(gval.ToString(" #0.###", CultureInfo.InvariantCulture));
            }

            k = 0;
            foreach (double cval in CPlanes)
            {
                if (k++ % 12 == 0) str.Append("\r\n");
                str.Append(cval.ToString(" #0.###", CultureInfo.InvariantCulture));
            }

            str.Append("\r\n");

            double candela = Convert.ToDouble(StdEquipment[0].TotalFlux) / 1000;

            foreach (double[] outerInt in IValues)
            {
                k = 0;

                foreach (double innerInt in outerInt)
                {
                    str.Append((innerInt * candela).ToString(" #0.###", CultureInfo.InvariantCulture));
                    if ((++k) % 8 == 0) str.Append("\r\n");
                }

                str.Append("\r\n");
            }


            _binaryFileData = enc.GetBytes(str.ToString());

            return _binaryFileData;
        }

        /// <summary>
        /// Calculates the delta cfor IES.
        /// </summary>
        /// <returns></returns>
        private double CalculateDeltaCforIES()
        {
            // Uses the spacing of the second and third stored planes, not DeltaC itself, so at
            // least three C planes are needed. The -1 result is never reached from ConvertToIES02,
            // which tests DeltaC first.
            if (DeltaC != 0)
            {
                return CPlanes[2] - CPlanes[1];
            }
            return -1;
        }

        /// <summary>
        /// Converts to IE s02.
        /// </summary>
        /// <returns></returns>
        private byte[] ConvertToIES02()
        {
            StringBuilder str = new StringBuilder();
            ASCIIEncoding enc = new ASCIIEncoding();
            int k = 0;

            str.AppendLine("IESNA:LM-63-2002");
            str.AppendFormat("[TEST] {0}\r\n", MeasureProtocol);
            str.AppendLine("[TESTLAB]");
            str.AppendFormat("[ISSUEDATE] {0}\r\n", DateOperator);
            str.AppendFormat("[MANUFAC] {0}\r\n", Manufacturer);
            str.AppendFormat("[LUMCAT] {0}\r\n", LumNr);
            str.AppendFormat("[LUMINAIRE] {0}\r\n", LumName);
            str.AppendFormat("[LAMPCAT] {0}\r\n", LumNr);
            // StdEquipment is rebuilt from the text on every access in this method. Only the first
            // set is written.
            if (StdEquipment == null)
            {
                str.AppendFormat("[LAMP] {0}\r\n", " ");
            }
            else
            {
                str.AppendFormat("[LAMP] {0}\r\n", StdEquipment[0].LampType);
            }

            str.AppendLine("TILT=NONE");
            if (StdEquipment == null)
            {
                str.AppendFormat("{0} ", "0");
                str.AppendFormat("{0} ", "0");
            }
            else
            {
                // Lamp count and lumens per lamp; with no sets both are 0.
                str.AppendFormat("{0} ", StdEquipment[0].NrLamps);
                // A zero lamp count writes the total flux as the per-lamp value instead of
                // dividing by zero.
                if (StdEquipment[0].NrLamps == 0)
                {
                    str.AppendFormat("{0} ", StdEquipment[0].TotalFlux / 1);
                }
                else
                {
                    str.AppendFormat("{0} ", StdEquipment[0].TotalFlux / StdEquipment[0].NrLamps);
                }
            }
            //1.0 - multiplier factor as 1
            str.Append("1.0 ");
            str.AppendFormat("{0} ", NrGAngles);
            // The horizontal count is NumOfChunks, not NrCPlanes, so it matches the number of C
            // values written below for every symmetry.
            str.AppendFormat("{0} ", NumOfChunks); // num of C planes

            // 1 - type 1 for vertical, type 2 - for horisontal
            str.Append("1 2 ");
            // Dimensions are divided by 1000, so 600 becomes 0.6, with up to three decimals in the
            // invariant culture. They are written in the order width, length, height.
            str.AppendFormat("{0} ", (Width / 1000).ToString("#0.###", CultureInfo.InvariantCulture));
            str.AppendFormat("{0} ", (Lenght / 1000).ToString("#0.###", CultureInfo.InvariantCulture));
            str.AppendFormat("{0}\r\n", (Height / 1000).ToString("#0.###", CultureInfo.InvariantCulture));

            //1.0 - ballast factor, 1.0 - ballast-lamp value

            try
            {
                // Any exception while reading the equipment data falls back to a load of 0, so the
                // line is still written.
                if (StdEquipment == null)
                {
                    str.AppendFormat("1.0 1.0 {0}", "0");
                }
                else
                {

                    str.AppendFormat("1.0 1.0 {0}", StdEquipment[0].TotalLoad.ToString("#0.###", CultureInfo.InvariantCulture));
                }
            }
            catch
            {
                //Workaround Авария 6003. Перенесена обработка ошибок с этапа парсинга фотометрии на этап декодирования фотометрии.
                str.AppendFormat("1.0 1.0 {0}", "0");
            }

            // Twelve G angles per line, each rounded to one decimal, so 1.24 is written as 1.2.
            foreach (double gval in GAngles)
            {
                if (k++ % 12 == 0) str.Append("\r\n");
                str.Append(gval.ToString(" 0.0", CultureInfo.InvariantCulture));
            }

            str.Append("\r\n");

            double[] temp = new double[NumOfChunks];
            bool ends = false;

            // First written C angle: 0 for symmetries 1, 2 and 4, and 90 for 3. Symmetry 0 writes
            // the stored planes unchanged and skips the rest.
            switch (Symmetry)
            {
                //symmetry
                case 0:
                    //asym

                    foreach (double cval in CPlanes)
                    {
                        // k is not reset after the G angles, so line breaks here continue that
                        // count.
                        if (k++ % 12 == 0) str.Append("\r\n");
                        str.Append(cval.ToString(" 0.0", CultureInfo.InvariantCulture));
                    }

                    ends = true;
                    break;

                case 1:
                    // 0 and 90
                    temp[0] = 0;

                    break;

                case 2:
                    //0 и 90 (C 90 and 270 are continuation of 0 and 180 planes)
                    temp[0] = 0;

                    break;
                case 3:
                    //0 и 180 (90 и 270 ists continuation of 90 and 270 planes)
                    // C0, C30, ..., C150 and 0,180
                    temp[0] = 90;

                    break;
                case 4:

                    temp[0] = 0;
                    break;
            }

            if (!ends)
            {
                // calculate C planes

                if (DeltaC != 0)
                {

                    // Each angle adds the step from CalculateDeltaCforIES. Example: symmetry 3
                    // with 24 planes every 15 degrees gives 13 values from 90 to 270.
                    for (int i = 1; i < NumOfChunks; i++)
                    {
                        temp[i] = temp[i - 1] + CalculateDeltaCforIES();
                    }
                }
                else
                {
                    //W-W above U-U axe
                    if (temp[0] == 90)
                    {
                        int n = -1;
                        //a-a in the CPlanes value (not W-W)
                        for (int i = 0; i < NumOfChunks; i++)
                        {
                            // Only the first NumOfChunks stored planes are searched for 90.
                            if (CPlanes[i] == 90)
                            {
                                n = i;
                                break;
                            }
                        }

                        if (n == -1)
                        {
                            for (int i = 0; i < NumOfChunks; i++)
                            {
                                temp[i] = CPlanes[i];
                            }
                        }
                        else
                        {
                            // Copies NumOfChunks planes starting at the 90 degree one. The stored
                            // array must hold that many from there, or this throws.
                            for (int i = 0; i < temp.Length; i++)
                            {
                                temp[i] = CPlanes[n++];
                            }
                        }
                    }
                    
                    else
                    {
                        for (int i = 0; i < NumOfChunks; i++)
                        {
                            temp[i] = CPlanes[i];
                        }
                    }
                }

                // display C planes
                k = 0;
                // k restarts so the written C angles again break every twelve values.
                foreach (double cval in temp)
                {
                    if (k++ % 12 == 0) str.Append("\r\n");
                    str.Append(cval.ToString(" 0.0", CultureInfo.InvariantCulture));
                }
            }

            str.Append("\r\n");

            double candela;

            // A MultiplierFactor of 0, its default, means the factor is derived: the first set's
            // total flux / 1000, or 1 when there is no set or the flux is 0. Example: 3000 lm
            // gives 3, so 250 is written as 750.0.
            if (MultiplierFactor == 0)
            {
                if (StdEquipment != null)
                {
                    if (StdEquipment[0].TotalFlux == 0)
                    {
                        candela = 1;
                    }
                    else
                    {// it means that this file was opened from DL3 with corrected converting factors
                        candela = Convert.ToDouble(StdEquipment[0].TotalFlux) / 1000;
                    };
                }
                else { candela = 1; }
            }
            else
            {
                // Any nonzero MultiplierFactor is used directly, and the flux is ignored.
                candela = MultiplierFactor;
            }
            

                // I values
            if (Symmetry == 3)
            {
                // descending order for IValues[]
                for (int i = IValues.Length - 1; i >= 0; i--)
                {
                    // candela * 1000, because in Eulumdat we have candela / 1000
                    foreach (double innerInt in IValues[i])
                    {
                        // For symmetry 3 the rows are written last to first, and k runs on across
                        // rows. Each IValues access parses the whole matrix again.
                        string val = (innerInt * candela).ToString(" 0.0", CultureInfo.InvariantCulture);
                        str.Append(val);
                        if ((++k) % 8 == 0) str.Append("\r\n");
                    }

                    str.Append("\r\n");
                }
            }
            else
            {
                foreach (double[] outerInt in IValues)
                {
                    k = 0;

                    // candela * 1000, because in Eulumdat we have candela / 1000
                    foreach (double innerInt in outerInt)
                    {
                        string val = (innerInt * candela).ToString(" 0.0", CultureInfo.InvariantCulture);
                        str.Append(val);
                        if ((++k) % 8 == 0) str.Append("\r\n");
                    }

                    // k restarts per row, giving eight values per line. A row whose length is a
                    // multiple of 8 is followed by an empty line.
                    str.Append("\r\n");
                }
            }


            // The output replaces the stored binary data, so FileData now returns the IES bytes.
            return _binaryFileData = enc.GetBytes(str.ToString());

        }

        /// <summary>
        /// Converts to LD t.
        /// </summary>
        /// <returns></returns>
        private byte[] ConvertToLDT()
        {
            StringBuilder str = new StringBuilder();
            ASCIIEncoding enc = new ASCIIEncoding();

            // Writes the current lines, including setter edits, each ending in
            // Environment.NewLine. A trailing empty entry from the load becomes an extra line
            // break.
            foreach (string str1 in _textFileContent)
            {
                str.AppendLine(str1);
            }

            return _binaryFileData = enc.GetBytes(str.ToString());
        }

 

        /// <summary>
        /// Парсинг с учетом локали во входном тексте
        /// </summary>
        /// <param name="text">Text double</param>
        /// <param name="value">output</param>
        /// <returns></returns>
        public static bool ParseToDouble(string text, out double value)
        {
            bool res = true;
            try
            {
                // Commas become dots before parsing, so "12,5" reads as 12.5, while text with
                // both, such as "1,234.5", fails. Null or bad text gives 0 and false.
                value =
                    double.Parse(text.Replace(',', '.'),
                    CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                value = 0;
                res = false;
            }

            return res;

        }

        /// <summary>
        /// Парсинг с учетом локали во входном тексте
        /// </summary>
        /// <param name="text">Text double</param>
        /// <param name="value">output</param>
        /// <returns></returns>
        public static bool ParseToInt64(string text, out Int64 value)
        {
            bool res = false;
            value = 0;
            try
            {
                // The first attempt uses the current culture.
                value = Int64.Parse(text);
                res = true;
            }
            catch (Exception)
            {
                //try to split on ',' and '.'
                try
                {
                    if (value == 0)
                    {
                        // The fallback takes the digits before the first comma or dot and
                        // truncates, so "12,7" gives 12. Text with neither fails and returns false
                        // with 0.
                        value = Int64.Parse(
                            text.Substring(0, text.IndexOfAny(new char[] { ',', '.' }))
                            , CultureInfo.InvariantCulture);
                    }
                    
                    res = true;
                }
                catch (Exception)
                {
                }
            }

            return res;

        }
    }
}
