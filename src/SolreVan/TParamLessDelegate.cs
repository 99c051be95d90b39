namespace SolreVan
{
    /************************************************************************/
    /* TParamLessDelegate  */
    /************************************************************************/
    public delegate	void	TParamlessDelegate();
}
