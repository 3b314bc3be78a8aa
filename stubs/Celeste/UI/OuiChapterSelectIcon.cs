// Stand-in for Celeste's OuiChapterSelectIcon: the chapter-select icon of one area, its front/back textures, Render hookable (draws nothing).
using Monocle;

namespace Celeste {
    public class OuiChapterSelectIcon : Entity {
        public int Area;
        private MTexture front;
        private MTexture back;

        public OuiChapterSelectIcon(int area, MTexture front, MTexture back) {
            Area = area;
            this.front = front;
            this.back = back;
        }

        public override void Render() {
            On.Celeste.OuiChapterSelectIcon.Chain(icon => icon.RenderBody())(this);
        }

        private void RenderBody() {
            base.Render();
        }
    }
}
