using NLog;
using NLog.Config;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace NLog.LayoutRenderers
{
    /// <summary>
    /// Reads only the caller fields stored on the log event. It renders nothing when both
    /// CallerMemberName and CallerFilePath are null.
    /// </summary>
    [LayoutRenderer("callsiteex")]
    [ThreadAgnostic]
    public class ExplicitCallSiteLayoutRenderer : LayoutRenderer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExplicitCallSiteLayoutRenderer" /> class.
        /// </summary>
        public ExplicitCallSiteLayoutRenderer()
        {
            // These assignments set the real defaults. The DefaultValue attributes below only
            // document them and set nothing.
            MethodName = true;
            FileName = false;
            IncludeSourcePath = true;
        }

        #region Properties
        /// <summary>
        /// Gets or sets a value indicating whether to render the
        /// name of the method the logging method was called from.
        /// </summary>
        /// <docgen category="Advanced Options" order="10" />
        [DefaultValue(true)]
        public bool MethodName { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether to render the
        /// source file name and line number for the method the logging method was called from.
        /// </summary>
        /// <docgen category="Advanced Options" order="10" />
        [DefaultValue(false)]
        public bool FileName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to include the
        /// source file path in the source line.
        /// </summary>
        /// <docgen category="Advanced Options" order="10" />
        [DefaultValue(true)]
        public bool IncludeSourcePath { get; set; }        
        #endregion

        /// <summary>
        /// Renders the call site.
        /// </summary>
        /// <param name="builder"><see cref="StringBuilder"/> for the result.</param>
        /// <param name="logEvent">Logging event.</param>
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // With neither caller value set, the output stays empty even when MethodName is on.
            if (logEvent.CallerMemberName != null || logEvent.CallerFilePath != null)
            {
                if (MethodName)
                {
                    if (logEvent.CallerMemberName != null)
                    {
                        builder.Append(logEvent.CallerMemberName);
                    }
                    else
                    {
                        // Reached only when a file path is present but the member name is not.
                        builder.Append("<no method>");
                    }
                }
                // Example with FileName on: "Save(C:\src\Foo.cs:42)", or "Save(Foo.cs:42)" with
                // IncludeSourcePath off. There is no separator between the method and the
                // parenthesis.
                if(FileName && logEvent.CallerFilePath != null)
                {
                    builder.Append("(");
                    if(IncludeSourcePath)
                    {
                        builder.Append(logEvent.CallerFilePath);
                    } 
                    else
                    {
                        builder.Append(Path.GetFileName(logEvent.CallerFilePath));
                    }
                    builder.Append(":");
                    builder.Append(logEvent.CallerLineNumber);
                    builder.Append(")");
                }
            }
        }
    }
}
