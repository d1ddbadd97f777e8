namespace DalreNor
{
    /// <summary>Etapas da instalacao, em ordem.</summary>
    internal enum Passo
    {
        /// <summary>
        /// Values follow the order of the installation steps. Erro comes last and sits outside that
        /// sequence.
        /// </summary>
        Preparando,
        Verificando,
        Baixando,
        Conferindo,
        Instalando,
        Pronto,
        Erro
    }
}
