using System;
using System.Text;

namespace Autodesk.AutoCAD.Underlay
{
    /// <summary>
    /// This class identifies a type of underlay recognized by the drawing editor. A single type of definition
    /// and reference object is identified for each file extension.
    /// </summary>
    internal class UnderlayFileDescriptor
    {
        // the definition type. this type is used for attachment.
        private Type m_definitionType;

        // the reference type. references can occur any number of times to the same underlay file
        private Type m_referenceType;

        // the dialog files filter string.
        private string m_fileFilter;

        // the name that will appear in the dialog box
        private string m_displayName;

        public Type DefinitionType { get { return this.m_definitionType; } }
        public Type ReferenceType { get { return this.m_referenceType; } }
        public string FileFilter { get { return this.m_fileFilter; } }
        public string DisplayName { get { return m_displayName; } }

        /// <summary>
        /// A description of an underlay type that can be attached to a drawing
        /// </summary>
        /// <param name="definitionType">Underlay file definition type</param>
        /// <param name="referenceType">Underlay file reference type</param>
        /// <param name="displayName">Name of the underlay file as it will appear in the attachment dialog box</param>
        /// <param name="supportedExtensions">File types supported for attachment</param>
        public UnderlayFileDescriptor( Type definitionType, Type referenceType, String displayName, String[] supportedExtensions )
        {
            this.m_definitionType = definitionType;
            this.m_referenceType = referenceType;
            this.m_displayName = displayName;

            // Starts empty so an empty extensions array still yields just the trailing catch-all
            // part.
            String extensionsString = "";

            // setup extensions filter list
            foreach( String ext in supportedExtensions )
            {
                // Each extension gets a description and a pattern, each after a bar, so "dwf" of
                // "DWF" builds "|DWF (*.dwf)|*.dwf"; extensions are not checked for dots or
                // duplicates.
                extensionsString += "|" + displayName + " (*." + ext + ")|*." + ext; // get list of all extensions
            }
            // Appends "*.*" as description and pattern of a final filter and drops the first bar,
            // giving "DWF (*.dwf)|*.dwf|*.*|*.*" for the example above.
            extensionsString = (extensionsString + "|*.*|*.*").Substring(1);

            this.m_fileFilter = extensionsString;

        }

        /// <summary>
        /// Use this overload when the whole filter string comes from localized resources instead of
        /// an extension list.
        /// </summary>
        public UnderlayFileDescriptor( Type definitionType, Type referenceType, String displayName, String filterStringId )
        {
            this.m_definitionType = definitionType;
            this.m_referenceType = referenceType;
            this.m_displayName = displayName;

            // The resource text is stored unchanged, so it must already be in full dialog filter
            // form.
            string extensionsString = LocalResources.GetString( filterStringId );

            this.m_fileFilter = extensionsString;


        }

    }
}
