// Stand-in for PowerPoint's interop assembly (Microsoft.Office.Interop.PowerPoint), which no package
// registry serves. PowerPoint is a host program and is not rebuilt here: these are only the types and
// members that src/MainWindow.xaml.cs uses, so that the program builds. On Windows the running
// PowerPoint hands its Application in through Marshal.GetActiveObject("PowerPoint.Application").
namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void SlideShowNextSlideHandler(SlideShowWindow Wn);
    public delegate void SlideShowNextClickHandler(SlideShowWindow Wn, Effect nEffect);
    public delegate void SlideSelectionChangedHandler(SlideRange SldRange);
    public delegate void PresentationOpenHandler(Presentation Pres);
    public delegate void PresentationCloseHandler(Presentation Pres);

    /// <summary>
    /// Real PowerPoint interop Application has many more members than this stub, such as Version
    /// and Visible; only the ones used here are declared, and nothing in the stub implements them.
    /// </summary>
    public interface Application
    {
        string Caption { get; }
        Presentations Presentations { get; }
        Presentation ActivePresentation { get; }
        DocumentWindow ActiveWindow { get; }
        SlideShowWindows SlideShowWindows { get; }
        void Quit();

        event SlideShowNextSlideHandler SlideShowNextSlide;
        event SlideShowNextClickHandler SlideShowNextClick;
        event SlideSelectionChangedHandler SlideSelectionChanged;
        event PresentationOpenHandler PresentationOpen;
        event PresentationCloseHandler PresentationClose;
    }

    public interface Presentations
    {
        int Count { get; }
    }

    public interface Presentation
    {
        Slides Slides { get; }
        SlideShowWindow SlideShowWindow { get; }
        SlideShowSettings SlideShowSettings { get; }
        string FullName { get; }
        string Name { get; }
    }

    public interface SlideShowSettings
    {
        SlideShowWindow Run();
    }

    public interface Slides
    {
        Slide this[int index] { get; }
        int Count { get; }
    }

    public interface Slide
    {
        int SlideIndex { get; }
        Application Application { get; }
        void Select();
    }

    public interface SlideRange
    {
        int SlideIndex { get; }
        int SlideNumber { get; }
        Application Application { get; }
    }

    public interface DocumentWindow
    {
        Selection Selection { get; }
    }

    public interface Selection
    {
        SlideRange SlideRange { get; }
    }

    public interface SlideShowWindows
    {
        SlideShowWindow this[int index] { get; }
    }

    public interface SlideShowWindow
    {
        SlideShowView View { get; }
        Application Application { get; }
    }

    public interface SlideShowView
    {
        Slide Slide { get; }
        void Next();
        void Previous();
        void First();
        void Last();
        void GotoSlide(int index);
        int GetClickCount();
        int GetClickIndex();
    }

    public interface Effect
    {
    }
}
