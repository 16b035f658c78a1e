/*
 * Holds compile-time string constants built by concatenation: the package id feeds the store
 * address, which feeds the install sentence, which joins the iPhone line.
 */
namespace SyneVan;

internal static class StoreLinks
{
    internal const string AndroidPackage = "com.synevan.app";
    internal const string GooglePlayUrl = "https://play.google.com/store/apps/details?id=" + AndroidPackage;
    internal const string GetTheAppSentence = "Don't have SyneVan yet? On Android, install it from Google Play first: " + GooglePlayUrl;
    internal const string IPhoneSentence = "On iPhone, it's coming soon.";
    internal const string GetTheAppText = GetTheAppSentence + "\n" + IPhoneSentence;
}
