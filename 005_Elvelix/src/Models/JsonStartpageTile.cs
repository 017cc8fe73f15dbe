/*
 * Holds one start-page tile's values as settable properties; the image sizes are kept as strings
 * and only the display order is an integer.
 */
namespace Elvelix.Models {
        public class JsonStartpageTile {
                
                public string folder { get; set; }
                
                public string image_height { get; set; }
                
                public string image_url { get; set; }
                
                public string image_width { get; set; }
                
                public string link_text { get; set; }
                
                public int order { get; set; }
                
                public string type { get; set; }
                
                public string url { get; set; }
                
                /// <summary>
                /// Summarises only link text, url and order; a null string joins as empty, so a
                /// null url with order 3 gives "link_text:Home url: order:3".
                /// </summary>
                public override string ToString() {
                        return "link_text:" + this.link_text + " " + "url:" + this.url + " " + "order:" + this.order;
                }
        }
}
