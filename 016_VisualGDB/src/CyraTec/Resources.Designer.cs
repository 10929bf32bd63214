namespace CyraTec
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("VisualGDBPackage.Properties.LanguageServicesResources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static global::System.Drawing.Bitmap call_in
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("call_in", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap call_out
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("call_out", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap doc_err
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("doc_err", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap doc_info
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("doc_info", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap doc_warn
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("doc_warn", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap down16
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("down16", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap green_right_long_16
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("green_right_long_16", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap green8
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("green8", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap led_red
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("led_red", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap search16
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("search16", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap up16
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("up16", resourceCulture);
            }
        }
    }
}
