/*
 * Registers the local tag timeline repository and its SQL command builder, then waits for the tag
 * source service to finish initializing. If none of the loaded tag source instances belongs to the
 * local tag timeline source, it creates and saves one, so that source exists without any user
 * setup.
 */
using System.Linq;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Plugins;

namespace Oblatix.CyveTor.Common.TagSources.LocalTagTimeline
{
    [Plugin]
    public class LocalTagTimelinePlugin
    {
        private readonly TagSourceService _tagSourceService;

        public LocalTagTimelinePlugin(IServiceRegistry serviceRegistry, IEventHub eventHub, TagSourceService tagSourceService)
        {
            _tagSourceService = tagSourceService;

            serviceRegistry.RegisterInstance<LocalTagTimelineRepository>();
            serviceRegistry.RegisterInstance<SqlLocalTagTimelineCommands, IDbLocalTagTimelineCommands>();

            eventHub.Subscribe<TagSourceServiceInitializedEvent>(OnTagSourceServiceInitialized);
        }

        private void OnTagSourceServiceInitialized(TagSourceServiceInitializedEvent subject)
        {
            // An instance whose TagSource is null counts as not matching, so it does not stop a
            // new instance from being created.
            if (subject.TagSourceInstances.All(t => t.TagSource == null || t.TagSource.ServiceInfo.Id != "CyveTor.TagSource.LocalTagTimeline"))
            {
                var tagSource = _tagSourceService.GetTagSources().SingleOrDefault(ts => ts.ServiceInfo.Id == "CyveTor.TagSource.LocalTagTimeline");
                if (tagSource != null)
                {
                    _tagSourceService.SaveTagSourceInstance(
                        TagSourceInstance.CreateNew(tagSource, "Local Tag Timeline", null, false, null));
                }
            }
        }
    }
}
