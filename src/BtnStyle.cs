/*
 * Names the visual styles that on-screen buttons can be drawn with.
 */
namespace TelviVan {
    enum BtnStyle { Key, Primary, Secondary, Header, Link, Outline }
}
