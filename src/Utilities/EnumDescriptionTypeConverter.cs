/*
 * Converts enum values to display text for string targets. It finds the enum field named by the
 * value. If that field has a non-empty DescriptionAttribute, the description is used as a key into
 * the message resources, falling back to the description text and then to the value's own name.
 * Other destination types go to the base EnumConverter.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Reflection;

using Obrotro.LTSRAssistant.Messages;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// EnumDescriptionTypeConverter
    /// </summary>
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        #region Constructors
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="type"></param>
        public EnumDescriptionTypeConverter(Type type) : base(type) { }

        #endregion

        #region Override
        /// <summary>
        /// Convert To
        /// </summary>
        /// <param name="context"></param>
        /// <param name="culture"></param>
        /// <param name="value"></param>
        /// <param name="destinationType"></param>
        /// <returns></returns>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                string display = string.Empty;
                // A null value yields an empty string rather than going to the base conversion.
                if (value != null)
                {
                    display = value.ToString();
                    // Flag combinations and undefined numeric values have ToString text that names
                    // no single field. GetField then returns null and that text is shown as it is.
                    FieldInfo field = value.GetType().GetField(value.ToString());
                    if (field != null)
                    {
                        DescriptionAttribute[] attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
                        if (attributes.Length > 0 && !string.IsNullOrEmpty(attributes[0].Description)) 
                        {
                            // Only the first DescriptionAttribute is consulted.
                            // ResourceManager.GetString without a culture uses the current UI
                            // culture, not the culture argument.
                            string resourceText = Message.ResourceManager.GetString(attributes[0].Description);
                            if (!string.IsNullOrEmpty(resourceText))
                            {
                                display = resourceText;
                            }
                            else
                            {
                                display = attributes[0].Description;
                            }
                        }
                    }
                }

                return display;
            }            

            return base.ConvertTo(context, culture, value, destinationType);
        }
        #endregion
    }
}
