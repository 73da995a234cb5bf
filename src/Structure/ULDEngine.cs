#region

using System.Collections.Generic;
using Dial.Dialux;
using Dial.Dialux.UnifiedLuminaireData;

#endregion

namespace Structure
{
    /// <summary>
    ///     Makes a ULD (unified luminaire data) of an article through DIAL's ULD library and hands it to DIALux.
    /// </summary>
    public static class ULDEngine
    {
        public static List<DataItem> GetDataItems(Article article)
        {
            return article.DataItems;
        }

        public static void CreateULDAndSendToUserDatabase(Article article)
        {
            DialuxHost.AddToUserDatabase(Helper.CreateProperFileName(article.InternalIdentifier) + ".uld", CreateULD(article));
        }

        public static void CreateULDAndSendToProject(Article article)
        {
            DialuxHost.AddToProject(Helper.CreateProperFileName(article.InternalIdentifier) + ".uld", CreateULD(article));
        }

        private static byte[] CreateULD(Article article)
        {
            Product product = new ProductClass
            {
                Identifier = article.InternalIdentifier, Name = article.GetName(0), Number = article.GetNumber(0)
            };
            foreach (var dataItem in GetDataItems(article))
            {
                var uldDataItem = new DataItemClass();
                foreach (var leo in dataItem.LEOList)
                {
                    // the ULD library reads a photometry as a product of one data item with one light-emitting object
                    object photometry = leo.LightEmittingSurface.LDC.BinaryContent;
                    Product leoProduct = new ProductClass();
                    leoProduct.LoadFromSafearray(ref photometry);
                    uldDataItem.LightEmittingObj.Add(leoProduct.DataItem[0].LightEmittingObj[0]);
                }
                product.DataItem.Add(uldDataItem);
            }
            return (byte[])product.SaveAsSafearray();
        }
    }
}
