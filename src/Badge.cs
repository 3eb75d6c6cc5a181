/*
 * Holds one badge's display data (text, an image source and bitmap, flags for which of them to
 * show, an index) plus an optional read or color definition that supplies its description.
 */
using System;

using RennoRio.Business;

#region Namespaces

#endregion

namespace NoteCaddy.Business
{
    public class Badge
    {
        public String      Text             { get; set; }
        public String      ImageSource      { get; set; }
        public Boolean     ShowText         { get; set; }
        public Boolean     ShowImage        { get; set; }
        public System.Drawing.Bitmap Bitmap { get; set; }
        public Int32       Index            { get; set; }
        /// <summary>
        /// Prefers Definition.Name, falls back to ColorDefinition.Description when only that is
        /// set, and returns an empty string when neither is set.
        /// </summary>
        public String      Description      { get {
            if (Definition != null)
            {
                return Definition.Name;
            }
            else if (ColorDefinition != null)
            {
                return ColorDefinition.Description;
            }
            else
            {
                return "";
            }
        } }

        public ReadDescription   Definition      { get; set; }
        public ColorDefinition ColorDefinition { get; set; }

        /// <summary>
        /// Two badges are equal when their ImageSource strings match, whatever their text, index or
        /// definitions; the exact-type check makes subclass instances never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(Badge))
            {
                return false;
            }
            Badge b = ((Badge)obj);
            return ImageSource == b.ImageSource;
        }
    }
}
