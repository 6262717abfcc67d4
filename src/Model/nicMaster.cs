/*
 * Holds the catalogue data for one master shape: its product list, a link back to the owning
 * stencil, descriptive strings, an icon and a display line. The component-model attributes control
 * how a property grid shows it: every property is read-only there, and those marked not browsable
 * are hidden. The stencil link is left out of both XML and JSON serialization, so a deserialized
 * instance has a null Stencil until one is assigned.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace MellaLor.Model;

public class nicMaster
{
    /// <summary>
    /// XmlSerializer needs a public parameterless constructor; Stencil stays null here.
    /// </summary>
    public nicMaster() { }
    /// <summary>
    /// Sets only the back-reference; Products still starts as an empty list.
    /// </summary>
    public nicMaster(nicStencil nicStencil) { Stencil = nicStencil; }

    /// <summary>
    /// Starts as an empty list, so callers can add items without a null check unless the list is
    /// replaced.
    /// </summary>
    [Category("Collections")]
    [Browsable(false)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("Products")]
    public List<nicProduct> Products { get; set; } = new();

    /// <summary>
    /// Ignored by both serializers, so the stencil is not written with the master and has to be set
    /// again after loading.
    /// </summary>
    [Category("General")]
    [Browsable(false)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("Nic Stencil")]
    [XmlIgnore]
    [JsonIgnore]
    public nicStencil Stencil { get; set; }

    [Category("General")]
    [Browsable(true)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("IndexInStencil")]
    public int IndexInStencil { get; set; }

    [Category("General")]
    [Browsable(true)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("ID")]
    public int ID { get; set; }

    [Category("General")]
    [Browsable(true)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("Universal name of the Visio master")]
    public string Name { get; set; }

    [Category("General")]
    [Browsable(false)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("Manufacturer")]
    public string Manufacturer { get; set; }

    [Category("General")]
    [Browsable(false)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("Product line")]
    public string ProductLine { get; set; }

    [Category("General")]
    [Browsable(true)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("Part number prefix")]
    public string MasterProductNumber { get; set; }

    [Category("General")]
    [Browsable(false)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("Range")]
    public string Range { get; set; }

    [Category("General")]
    [Browsable(false)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("Keywords")]
    public string Keywords { get; set; }

    [Category("General")]
    [Browsable(true)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("Products That Add")]
    public string ProductsThatAdd { get; set; }

    [Category("General")]
    [Browsable(false)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("Url")]
    public string Url { get; set; }

    [Category("General")]
    [Browsable(false)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("IconName")]
    public string IconName { get; set; }

    /// <summary>
    /// XmlSerializer writes a byte array as base64 text.
    /// </summary>
    [Category("General")]
    [Browsable(false)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("Icon")]
    public byte[] Icon { get; set; }

    [Category("General")]
    [Browsable(true)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("OneD")]
    public bool OneD { get; set; }

    [Category("General")]
    [Browsable(false)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("Copyright")]
    public string Copyright { get; set; }

    /// <summary>
    /// Built on each read, e.g. Name "Pump" and ProductLine "Series A" give "Pump : Series A", and
    /// a null part shows as empty text. XmlIgnore keeps it out of XML, but System.Text.Json still
    /// writes public get-only properties.
    /// </summary>
    [Category("General")]
    [Browsable(true)]
    [ReadOnly(true)]
    [Bindable(false)]
    [DefaultValue("")]
    [Description("Full description of master")]
    [XmlIgnore]
    public string FullDescription => $"{Name} : {ProductLine}";
}
