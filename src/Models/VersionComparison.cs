/*
 * Holds display data for a related bundle together with the relation operation it was created
 * with. Type exposes that operation's name and IsDowngrade tests it; the parameterless constructor
 * uses None.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;//RelatedOperation

namespace Dormerio.Models
{
    public class VersionComparison
    {
        private readonly RelatedOperation relOp;

        public VersionComparison()
        {
            this.relOp = RelatedOperation.None;
        }

        public VersionComparison(RelatedOperation relation)
        {
            this.relOp = relation;
        }

        public string Bundle { get; set; }

        public string DisplayName { get; set; }

        public string Name { get; set; }

        public string Related { get; set; }

        public string Type => this.relOp.ToString();

        public bool IsDowngrade()
        {
            return this.relOp == RelatedOperation.Downgrade;
        }
    }
}
