/*
 * Checks breadcrumb navigation in AbstractInstallationFlow with a minimal flow. It has one home
 * step in Steps and, under the default Repair description, an options step with a single Home
 * crumb.
 */
using System.Collections.Generic;
using Dormerio.Enums;
using Dormerio.Models;
using Xunit;

namespace Dormerio.Tests
{
    // The program's flows name WPF views, which mono can't load: a flow of plain steps takes their place.
    public class FlowTests
    {
        private class Flow : AbstractInstallationFlow
        {
            public Flow(FlowStep home, FlowStep options)
            {
                this.Steps.Add(home);
                this.DescriptionToSteps.Add(FlowDescription.Repair, new List<FlowStep> { options });
                this.DescriptionToBreadCrumbs.Add(FlowDescription.Repair, new List<BreadCrumbModel> { new BreadCrumbModel("Home", false, 0, 0, 0) });
                this.DefaultDescription = FlowDescription.Repair;
            }
        }

        [Fact]
        public void BreadCrumbsLeadOnlyBackwardsAlsoFromAStepWithoutCrumb()
        {
            var (home, options) = (new FlowStep(typeof(object), null), new FlowStep(typeof(object), null));
            var flow = new Flow(home, options);
            // Initialize returns the first step in Steps. The one crumb can't be followed from
            // home itself but can from the options step, which has no crumb of its own.
            Assert.Same(home, flow.Initialize());
            var crumb = Assert.Single(flow.CurrentBreadCrumbs);
            Assert.False(flow.CanNavigateToBreadCrumb(home, crumb));
            Assert.True(flow.CanNavigateToBreadCrumb(options, crumb));
        }
    }
}
