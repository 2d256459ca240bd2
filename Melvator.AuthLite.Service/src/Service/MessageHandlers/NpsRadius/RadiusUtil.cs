/*
 * Looks up attributes in a list of NPS RADIUS attributes by type, or by vendor id plus vendor
 * type, and returns them as objects, indexes, raw bytes, vendor data or UTF-8 text. Every lookup
 * uses List.Find or FindIndex, so when a type repeats the first match wins and later copies are
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Melvator.AuthLite.Protocol;

namespace Melvator.AuthLite.Service.MessageHandlers.NpsRadius {
    public static class RadiusUtil {
        /// <summary>
        /// The default replaces only a missing attribute. An attribute that is present but empty
        /// yields an empty string, not defaultValue.
        /// </summary>
        public static string GetTextAttribute(List<NpsRadiusAttribute> packet, NpsRadiusAttributeType type, string defaultValue) {
            var value = GetTextAttribute(packet, type);
            if (value == null) {
                value = defaultValue;
            }
            return value;
        }

        public static string GetTextAttribute(List<NpsRadiusAttribute> packet, NpsRadiusAttributeType type) {
            var attr = FindAttribute(packet, type);
            if (attr == null) {
                return null;
            }

            // Bytes are decoded as UTF-8, so invalid sequences become replacement characters
            // rather than throwing.
            return Encoding.UTF8.GetString(attr.ByteValue);
        }

        public static byte[] GetDataAttribute(List<NpsRadiusAttribute> packet, NpsRadiusAttributeType type) {
            var attr = FindAttribute(packet, type);
            return attr == null ? null : attr.ByteValue;
        }

        /// <summary>
        /// Returns null when no attribute matches, and otherwise the attribute's vendor data
        /// segment.
        /// </summary>
        public static ArraySegment<byte>? GetVendorDataAttribute(List<NpsRadiusAttribute> packet, int vendorId, byte vendorAttributeType) {
            var attr = FindVendorAttribute(packet, vendorId, vendorAttributeType);
            return (attr != null) ? attr.VendorAttributeData : (ArraySegment<byte>?) null;
        }

        public static NpsRadiusAttribute FindAttribute(List<NpsRadiusAttribute> attributes, NpsRadiusAttributeType type) {
            return attributes.Find(OfType(type));
        }

        public static NpsRadiusAttribute FindVendorAttribute(List<NpsRadiusAttribute> attributes, int vendorId, byte vendorAttributeType) {
            return attributes.Find(OfVendorType(vendorId, vendorAttributeType));
        }

        /// <summary>
        /// Returns -1 when no attribute of the type exists.
        /// </summary>
        public static int FindAttributeIndex(List<NpsRadiusAttribute> attributes, NpsRadiusAttributeType type) {
            return attributes.FindIndex(OfType(type));
        }

        static Predicate<NpsRadiusAttribute> OfType(NpsRadiusAttributeType type) {
            return a => a.AttributeType == type;
        }

        static Predicate<NpsRadiusAttribute> OfVendorType(int vendorId, byte vendorAttributeType) {
            // A match needs all three checks. An attribute with the right vendor id but a type
            // other than VendorSpecific does not match.
            return a => a.AttributeType == NpsRadiusAttributeType.VendorSpecific && a.VendorId == vendorId && a.VendorAttributeType == vendorAttributeType;
        }
    }
}
