namespace MasterBoard.Model
{
    public enum Color
    {
        None,
        Rojo,
        Naranja,
        Amarillo,
        Lima,
        Verde,
        VerdeCian,
        Cian,
        Ceruleo,
        Azul,
        Violeta,
        Magenta,
        Fucsia,
        Blanco
    }
}
