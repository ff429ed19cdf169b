/*
 * Six layout options for an image and text, from Vlevo to JenText.
 */
namespace PdfSignerApp;

public enum ImageLayout { Vlevo, Vpravo, Nahore, Dole, JenObrazek, JenText }
