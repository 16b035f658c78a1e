// TEMPORARY placeholder (races helper removes it once the real types exist)
namespace SyneVan { public class BoatGroup{} public class CompetitorViewModel{} public class ArchivedPingBlock{}
public partial class RaceEntryPage { View ImportCard, ImportChevron, ImportBody, ImportMappedButton, ImportMappedHint, FindChevron, FindBody, BoatSearchEntry, ClassFilterPicker, LetterIndexBar, NoSearchMatchHint, EnteredOnlySwitch, BoatScroll, PlanningBanner, IntroLabel, NoBoatsHint, BoatRowsHost; } }
