/*
 * The app reads and writes JSON through the Ads Manager app's helper, under the name its files use.
 */
global using MetaAdsJson = TalteRex.App.AdsManager.Helpers.AdsManagerJson;
