/*
 * Loads raw LDC bytes into an Eulumdat2Impl through LuminaireFileReader and reports that object's
 * IsAbsolutePhotometry flag; any exception thrown while creating or loading it yields false
 * instead of propagating.
 */
#region

using System;
using Dial.Dialux.LuminaireData.LuminaireDataTools;

#endregion

namespace PhotometryExport
{
    public class AbsolutePhotometryTools : IDisposable
    {
        /// <summary>
        ///     Получить признак абсолютной фотометрии по считываемым данным LDC.</summary>
        /// <param name="fileConent">Текст фотометрии</param>
        /// <returns>Признак абсолютной фотометрии</returns>
        public bool IsLDCFileAbsolute(byte[] fileConent)
        {
            try
            {
                var ldc = new Eulumdat2Impl();
                LuminaireFileReader.LoadLuminaireStream(fileConent, ldc);
                return ldc.IsAbsolutePhotometry;
            }
            catch
            {
                // A failed load cannot be told apart from valid, non-absolute data by the caller.
                return false;
            }
        }

        /// <summary>
        /// Dispose releases nothing, as the class holds no fields.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
