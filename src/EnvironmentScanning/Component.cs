/*
 * Models one watched item as a pair of product and component enum values, which are either parsed
 * from strings or set directly. Static helpers turn either enum into display text through the
 * TypeConverter registered for the enum type, and fall back to the enum name when none is found.
 * Equality, the hash code and the == and != operators all compare only those two values, so
 * separate instances holding the same pair are equal and hash alike.
 */
using System;
using System.ComponentModel;

namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    /// <summary>
    /// We break down the products being watched into either product + component.
    /// Each entry is identified by a product type + component type.
    /// </summary>
    public class Component : IEquatable<Component>
    {
        public ProductType ProductID { get; set; }

        public string ProductDescription
        {
            // Computed on every read from the current ProductID, so it follows later changes to
            // that property.
            get { return Component.GetProductDescription(ProductID); }
        }

        public ComponentType ComponentID { get; set; }

        /// <summary>
        /// default constructor
        /// </summary>
        public Component()
        {
        }

        /// <summary>
        /// convenient constructor.
        /// </summary>
        /// <param name="componentType"></param>
        /// <param name="productType"></param>
        public Component(string componentType, string productType)
        {
            // Both conversions throw on a null or empty string, and Enum.Parse throws on an
            // unknown name, so the constructor fails instead of leaving default values.
            this.ComponentID = ConvertToComponent(componentType);
            this.ProductID = ConvertToProduct(productType);
        }

        /// <summary>
        /// Constructor with strong typed args
        /// </summary>
        /// <param name="componentType"></param>
        /// <param name="productType"></param>
        public Component(ComponentType componentType, ProductType productType)
        {
            this.ComponentID = componentType;
            this.ProductID = productType;
        }

        /// <summary>
        /// convert from a string to a know typed product. We only support Type that
        /// we have been implementing.
        /// </summary>
        /// <param name="productType"></param>
        /// <returns></returns>
        public static ProductType ConvertToProduct(string productType)
        {
            if (string.IsNullOrEmpty(productType))
                throw new ArgumentNullException("productType");

            // The final true makes the match case-insensitive. Enum.Parse also accepts a numeric
            // string, which yields that number even when no member is defined for it.
            return (ProductType)Enum.Parse(typeof(ProductType), productType, true);
        }

        public static string GetProductDescription(ProductType productType)
        {
            // GetConverter on an instance uses that instance's type, so ProductType.Any only
            // selects the enum type. Any other member would find the same converter.
            TypeConverter t = TypeDescriptor.GetConverter(ProductType.Any);
            if (t == null)
            {
                return productType.ToString();
            }
            return t.ConvertToString(productType);
        }

        public static string GetProductDescription(string productType)
        {
            return Component.GetProductDescription(ConvertToProduct(productType));
        }

        public static string GetComponentDescription(ComponentType componentType)
        {
            // Same lookup as for products: ComponentType.Any only identifies the enum type whose
            // converter is used.
            TypeConverter t = TypeDescriptor.GetConverter(ComponentType.Any);
            if (t == null)
            {
                return componentType.ToString();
            }
            return t.ConvertToString(componentType);
        }

        public static string GetComponentDescription(string componentType)
        {
            return Component.GetComponentDescription(ConvertToComponent(componentType));
        }

        public static ComponentType ConvertToComponent(string componentType)
        {
            if (string.IsNullOrEmpty(componentType))
                throw new ArgumentNullException("componentType");

            return (ComponentType)Enum.Parse(typeof(ComponentType), componentType, true);
        }

        #region Equality Comparision's

        public bool Equals(Component other)
        {
            if (other == null)
                return false;

            // Shortcut only; the field comparison below would give the same result for the same
            // instance.
            if (object.ReferenceEquals(this, other))
            {
                return true;
            }

            if (this.ComponentID.Equals(other.ComponentID) &&
                this.ProductID.Equals(other.ProductID))
            {
                return true;
            }

            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }

            Component other = obj as Component;

            // if not a valid cast, then object were no equals
            if (other == null)
                return false;

            // then just leverage the other compare function
            return Equals(other);
        }


        public override int GetHashCode()
        {
            // Equal pairs always give equal sums. Changing either property while the object is a
            // dictionary or hash-set key changes its hash, so the entry can no longer be found.
            return this.ComponentID.GetHashCode() +
                   this.ProductID.GetHashCode();
        }


        public static bool operator ==(Component obj1, Component obj2)
        {
            // The object casts stop this overload from calling itself. Object.Equals then returns
            // true only when both sides are null.
            if (((object)obj1 == null) || ((object)obj2 == null))
            {
                return Object.Equals(obj1, obj2);
            }

            return obj1.Equals(obj2);
        }

        public static bool operator !=(Component obj1, Component obj2)
        {
            // Defined as the negation of == so the two operators can never disagree.
            return !(obj1 == obj2);
        }

        #endregion
    }
}
