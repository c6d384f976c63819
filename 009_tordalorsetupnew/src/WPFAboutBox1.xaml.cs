using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Navigation;

namespace tordalor_setup_new
{
    public partial class WPFAboutBox1 : Window
    {
        #region WPF automatic constants.

        // property names for CalculatePropertyValue( ) routine
        private const string propertyNameTitle = "Title";
        /// <summary>
        /// These names must match the property names on the Assembly*Attribute types, e.g.
        /// AssemblyDescriptionAttribute.Description, because CalculatePropertyValue finds them by
        /// reflection.
        /// </summary>
        private const string propertyNameDescription = "Description";
        private const string propertyNameProduct = "Product";
        private const string propertyNameCopyright = "Copyright";
        private const string propertyNameCompany = "Company";

        // Xml query for the data file
        private const string xPathRoot = "ApplicationInfo/";
        private const string xPathTitle = xPathRoot + "Title";
        private const string xPathVersion = xPathRoot + "Version";
        private const string xPathDescription = xPathRoot + "Description";
        private const string xPathProduct = xPathRoot + "Product";
        private const string xPathCopyright = xPathRoot + "Copyright";
        private const string xPathCompany = xPathRoot + "Company";
        private const string xPathLink = xPathRoot + "Link";
        private const string xPathLinkUri = xPathLink + "/@Uri";

        #endregion


        #region WPF User Methods (NOT automatically generated)

        // Local variables w/ public properties
        XmlDocument xmlDoc = null;

        // ctor()
        protected WPFAboutBox1()
        {
            InitializeComponent();
        }

        // ctor(Window parent)
        //
        // for modal dialog boxes, always pass in the owning window, so that the dialog box will be centered on the 
        // parent window, and to allow it to be restored after the dialog box is closed.
        public WPFAboutBox1(Window parent)
            : this()
        {
            this.Owner = parent;
        }

        // hyperlink_RequestNavigate( )
        //    
        // event handling for the hyperlink found in the logo area of the WPFAboutBox1 window
        // this callback takes the UI's requested hyperlink and navigates to it with the default browser
        private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // if a valid URI is present, navigate to the URI
            if ((null != e.Uri) && (!string.IsNullOrEmpty(e.Uri.OriginalString)))
            {
                // AbsoluteUri works only on an absolute URI, so the Uri in the resource must be
                // absolute.
                string uriToLaunch = e.Uri.AbsoluteUri;

                // note: you could have an access to resource based problem with this
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uriToLaunch));

                // Marks the navigation as handled, so it goes no further once the browser has been
                // started.
                e.Handled = true;
            }
        }

        #region Binding properties

        // Product Title

        public string ProductTitle
        {
            get
            {
                string title = CalculatePropertyValue<AssemblyTitleAttribute>(propertyNameTitle, xPathTitle);
                if (string.IsNullOrEmpty(title))
                {
                    title = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
                }

                return title;
            }
        }

        // Version
        public string Version
        {
            get
            {
                string version = string.Empty;

                // A loaded assembly normally has a version, so the XML Version node serves only as
                // a fallback.
                Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
                if (assemblyVersion != null)
                {
                    version = assemblyVersion.ToString();
                }
                else
                {
                    version = GetLogicalResourceString(xPathVersion);
                }

                return version;
            }
        }

        // Product Description
        public string Description
        {
            get
            {
                return CalculatePropertyValue<AssemblyDescriptionAttribute>(propertyNameDescription, xPathDescription);
            }
        }

        // Product Name
        public string Product
        {
            get
            {
                return CalculatePropertyValue<AssemblyProductAttribute>(propertyNameProduct, xPathProduct);
            }
        }

        // Copyright
        public string Copyright
        {
            get
            {
                return CalculatePropertyValue<AssemblyCopyrightAttribute>(propertyNameCopyright, xPathCopyright);

            }
        }

        // Company
        public string Company
        {
            get
            {
                return CalculatePropertyValue<AssemblyCompanyAttribute>(propertyNameCompany, xPathCompany);
            }
        }

        // Company Web-link
        public string LinkText
        {
            get
            {
                // Link text and URI come only from the XML resource; both are empty when it is
                // missing.
                return GetLogicalResourceString(xPathLink);
            }
        }

        // Web-link URI
        public string LinkUri
        {
            get
            {
                return GetLogicalResourceString(xPathLinkUri);
            }
        }

        #endregion

        #region Binding support routines

        // This gets the attributes from the Assembly and returns the value of the property:
        //    trying to find the attribute requested,
        //    if its not found, then go to an appropriate Logical XML Resource. 
        private string CalculatePropertyValue<T>(string propertyName, string xpathQuery)
        {
            // Returns the first non-empty value from the assembly attribute, then the XML
            // resource, else an empty string.
            string contentValue = string.Empty;

            // lookup assembly info
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), false);
            // Only attributes declared on this assembly count, because inherit is false; if there
            // are several, the first one is used.
            if (attributes.Length > 0)
            {
                Object attribute = attributes[0];
                Type attributeType = attribute.GetType();
                PropertyInfo attributeProperty = attributeType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
                if (attributeProperty != null)
                {
                    contentValue = attributeProperty.GetValue(attributes[0], null) as string;
                }
            }

            // couldn't find the property
            if (string.Empty == contentValue)
            {
                // try to find the resource from the XAML
                contentValue = GetLogicalResourceString(xpathQuery);
            }

            // return the property value
            return contentValue;
        }


        // This property gets the resource XML document from the XmlDataProvider resource
        protected virtual XmlDocument ResourceXmlDocument
        {
            // The document is cached once found. While the "aboutProvider" resource is missing,
            // every call looks it up again and returns null.
            get
            {
                // is the data already loaded?
                if (null == xmlDoc)
                {
                    // return the data file from resources
                    // Note: the tag {aboutProvider} is the assigned name for the resource
                    XmlDataProvider xmlProvider = this.TryFindResource("aboutProvider") as XmlDataProvider;

                    // if the resource is found, then get it
                    if (null != xmlProvider)
                    {
                        // get the xml document resource
                        xmlDoc = xmlProvider.Document;
                    }
                }
                return xmlDoc;
            }
        }

        // This gets the value of the XML node pointed to by xpathQuery
        // in the resource XML document
        protected virtual string GetLogicalResourceString(string xpathQuery)
        {
            // An empty string means the resource or the node was not found.
            string returnValue = string.Empty;

            // get the resource
            XmlDocument resourceXmlDocument = ResourceXmlDocument;

            // did you find the resource you were looking for?
            if (resourceXmlDocument != null)
            {
                // try to get the specified node
                XmlNode node = resourceXmlDocument.SelectSingleNode(xpathQuery);

                // did you find the node?
                if (null != node)
                {
                    // is the node an attribute?
                    if (node is XmlAttribute)
                    {
                        // Attributes return just their value; elements return InnerText, which
                        // joins the text of all descendants.
                        returnValue = node.Value;
                    }
                    else
                    {
                        returnValue = node.InnerText;
                    }
                }
            }

            // return what you found
            return returnValue;
        }
        #endregion

        #endregion
    }
}
