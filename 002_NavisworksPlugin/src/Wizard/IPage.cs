/*
 * Wizard page contract: takes PublishingOptions, gives a title and navigation flags, and handles
 * activation and commit.
 */
namespace NavisworksPlugin.Wizard
{
	internal interface IPage
	{
		PublishingOptions Options { set; }
		string Title { get; }

		bool NextEnabled { get; }
        bool SkipPage { get; }
        void Commit();
		void Activate();
        

	}


}
