#region

using System.Drawing;

#endregion

namespace PhotometryExport
{
    /// <summary>
    ///     Размеры клиентских графических компонентов.
    /// </summary>
    public static class ImageSettings
    {
        /// <summary>
        ///     Размер изображения аксессуара в каталоге документации.
        /// </summary>
        public static readonly Size AccessoryImageSize = new Size(115, 155);

        /// <summary>
        ///     Размер изображения светильника в дереве сборки документации.
        /// </summary>
        public static readonly Size AccordionSkuImage = new Size(900, 0);

        /// <summary>
        ///     Размер изображения в листинге для появления лупы
        /// </summary>
        public static readonly Size LumAppExLarge = new Size(203, 319);

        /// <summary>
        ///     Размер изображения в листинге с лупой
        /// </summary>
        public static readonly Size LumAppExSmall = new Size(47, 74);

        /// <summary>
        ///     Размер изображения светильника в индивидуальном каталоге документации.
        /// </summary>
        public static readonly Size OptDrawImage = new Size(160, 108);

        /// <summary>
        ///     Размер изображения полярной кривой в каталоге документации.
        /// </summary>
        public static readonly Size PolarPhot = new Size(520, 520);

        /// <summary>
        ///     Размер изображения светильника в каталоге документации.
        /// </summary>
        public static readonly Size RegularImage = new Size(220, 220);

        /// <summary>
        ///     Размер изображения в узле каталога документации.
        /// </summary>
        public static readonly Size SearchImage = new Size(145, 145);

        /// <summary>
        ///     Размер изображения чертежа светильника в индивидуальном каталоге документации.
        /// </summary>
        public static readonly Size TechnDrawImage = new Size(243, 189);
    }
}
