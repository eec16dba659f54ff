// Tipos auxiliares do assinador.
namespace PelroTor {
    // Entrada de um dicionario PDF: chave e posicoes do valor.
    internal struct DictEntry
    {
        public string Key;
        public int ValueStart;
        public int ValueEnd;
    }
}
