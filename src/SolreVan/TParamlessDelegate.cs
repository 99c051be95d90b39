namespace SolreVan
{
    /************************************************************************/
    /* TParamlessDelegate  */
    /************************************************************************/
    public delegate	void	TParamlessDelegate();
}
