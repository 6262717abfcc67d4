/*
 * Describes one catalog product: part number, description, image and a port count derived from the
 * description. Its attributes control how a property grid shows the members and how XML and JSON
 * serializers treat them. Setting either Master or Description recalculates PortCount, so the
 * count reflects the latest values of both.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using JsonConverter = System.Text.Json.Serialization.JsonConverterAttribute;

namespace MellaLor.Model
{
    public class nicProduct
    {
        private string description;
        private nicMaster master;

        public nicProduct() { }

        public nicProduct(nicMaster nicMaster)
        {
            Master = nicMaster;
        }

        /// <summary>
        /// Clearing Master through its setter also resets PortCount to 0.
        /// </summary>
        ~nicProduct()
        {
            Master = null;
        }

        /// <summary>
        /// Master is hidden from property grids and left out of XML and JSON output, so a
        /// deserialized product has no Master and a PortCount of 0 until a master is assigned.
        /// </summary>
        [Category("General")]
        [Browsable(false)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Nic Master")]
        [XmlIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public nicMaster Master
        {
            get { return master; }
            set
            {
                master = value;
                UpdatePorts();
            }
        }
        [Category("General")]
        [Browsable(true)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Product index")]
        public int Index { get; set; }
        [Category("General")]
        [Browsable(true)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Part Number")]
        public string PartNumber { get; set; }

        [Category("General")]
        [Browsable(true)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Product description")]
        public string Description { get { return description; } set { description = value; UpdatePorts(); } }

        [Category("General")]
        [Browsable(true)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Product Number")]
        public string ProductNumber { get; set; }

        [Category("General")]
        [Browsable(true)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Image Name")]
        public string ImageName { get; set; }

        [Category("General")]
        [Browsable(false)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Image")]
        public byte[] Image { get; set; }

        [Category("General")]
        [Browsable(false)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("PortCount")]
        public int PortCount { get; private set; }


        [Category("General")]
        [Browsable(true)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Part number prefix")]
        [XmlIgnore]
        public string Prefix
        {
            get
            {
                // Gives the text before the first dot, so "AB.12" gives "AB". A part number
                // without a dot comes back whole, and a null one gives an empty string.
                return PartNumber?.Split('.')[0] ?? "";
            }
        }

        [Category("General")]
        [Browsable(true)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Full description of product")]
        [XmlIgnore]
        public string FullDescription
        {
            get
            {
                return PartNumber + " : " + Description;
            }
        }

        public override string ToString()
        {
            return FullDescription;
        }

        /// <summary>
        /// A count is taken only when the master has ProductsThatAdd text and a description exists.
        /// All digits in the description are joined and parsed, so "24 Port Panel" gives 24 but
        /// "Cat6 24 Port" gives 624. No digits, or a number too large for an int, gives 0.
        /// </summary>
        private void UpdatePorts()
        {
            if (Master is null || string.IsNullOrEmpty(Master.ProductsThatAdd) || string.IsNullOrEmpty(Description))
            {
                PortCount = 0;
                return;
            }
            else if (int.TryParse(new string(Description.Where(char.IsDigit).ToArray()), out int portCount))
            {
                PortCount = portCount;
            }
            else
            {
                PortCount = 0;
            }
        }
    }
}
