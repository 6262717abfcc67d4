/*
 * Holds the details of a Visio stencil together with the nicMaster entries it contains. The
 * details are its name, title, subject, categories, description and file path. The attributes show
 * the text details in a property grid as read-only and keep Masters hidden. Masters starts as an
 * empty list rather than null, so callers can add to it right away, but the public setter still
 * allows replacing it, null included.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace MellaLor.Model
{
    public class nicStencil
    {
        [Category("Collections")]
        [Browsable(false)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Masters")]
        public List<nicMaster> Masters { get; set; } = new List<nicMaster>();
        [Category("General")]
        [Browsable(true)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Universal name of the Visio stencil")]
        public string StencilName { get; set; }
        [Category("General")]
        [Browsable(true)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Title of the Visio stencil")]
        public string StencilTitle { get; set; }
        [Category("General")]
        [Browsable(true)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Subject of the Visio stencil")]
        public string StencilSubject { get; set; }
        [Category("General")]
        [Browsable(true)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Categories of the Visio stencil")]
        public string StencilCategories { get; set; }
        [Category("General")]
        [Browsable(true)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Description of the Visio stencil")]
        public string StencilDescription { get; set; }
        [Category("General")]
        [Browsable(true)]
        [ReadOnly(true)]
        [Bindable(false)]
        [DefaultValue("")]
        [Description("Path of the Visio stencil")]
        public string StencilPath { get; set; }
    }
}
