using System.Net.NetworkInformation;
using static SyneVan.HelperClasses.Enums;
using static SyneVan.HelperClasses.RActions;
using static SyneVan.HelperClasses.RCalcs;
using static SyneVan.HelperClasses.RDb;
using static SyneVan.HelperClasses.RInternet;
using static SyneVan.HelperClasses.RMath;
using static SyneVan.HelperClasses.RSurv;
using static SyneVan.HelperClasses.RStr;
using static SyneVan.HelperClasses.RTools;

namespace SyneVan;
