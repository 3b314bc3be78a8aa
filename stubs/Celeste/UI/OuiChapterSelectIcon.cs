// Stand-in for Celeste's OuiChapterSelectIcon: the chapter-select icon of one area, its front/back textures, Render hookable (draws nothing; traces the texture shown).
using Monocle;

namespace Celeste {
    public class OuiChapterSelectIcon : Entity {
        public int Area;
        private MTexture front;
        private MTexture back;
        private string shown;

        public OuiChapterSelectIcon(int area, MTexture front, MTexture back) {
            Area = area;
            this.front = front;
            this.back = back;
        }

        public override void Render() {
            On.Celeste.OuiChapterSelectIcon.Chain(icon => icon.RenderBody())(this);
        }

        // Writes the texture the icon shows to the trace when it is first rendered or changes.
        private void RenderBody() {
            if (front.AtlasPath != shown) {
                shown = front.AtlasPath;
                Trace.Log("icon " + AreaData.Get(Area).SID + " " + shown);
            }
            base.Render();
        }
    }
}
