namespace DraleRel
{
    internal interface IAdConfigClass { }
    internal interface IAdEndEventArgsClass { }
    internal interface IAdEventArgsClass { }
    internal interface IAdFactoryClass { }
    internal interface IZentezaAdClass { }
    internal interface IAdPlayableEventArgsClass { }
    internal interface IAdViewEventArgsClass { }
    internal interface IDraleRelConfigClass { }
}
